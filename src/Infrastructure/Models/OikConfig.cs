namespace Belbeno.Oik.Web.Infrastructure.Models
{
    /// <summary>
    /// The "Oik" settings: where the TM and RB servers are and whom the service connects as.
    /// </summary>
    public class OikConfig
    {
        public string Host { get; set; } = "localhost";
        public string Tm { get; set; } = "TMS";
        public string Rb { get; set; } = "RBS";
        public string BackupHost { get; set; } = "";
        public string BackupTm { get; set; } = "";
        public string BackupRb { get; set; } = "";
        public string User { get; set; } = "";
        public string Password { get; set; } = "";
    }
}
