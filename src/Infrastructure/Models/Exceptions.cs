using System;

namespace Belbeno.Oik.Web.Infrastructure.Models
{
    /// <summary>
    /// Answered with 404.
    /// </summary>
    public class NotFoundException : Exception
    {
    }

    /// <summary>
    /// Answered with 403.
    /// </summary>
    public class ForbiddenException : Exception
    {
    }
}
