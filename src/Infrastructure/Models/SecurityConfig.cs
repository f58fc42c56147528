namespace Belbeno.Oik.Web.Infrastructure.Models
{
    /// <summary>
    /// The "Security" settings. With AllowAnonymous every controller answers without a token,
    /// through the service's own connection.
    /// </summary>
    public class SecurityConfig
    {
        public bool AllowAnonymous { get; set; }
    }
}
