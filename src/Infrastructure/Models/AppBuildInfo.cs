using System;
using System.IO;

namespace Belbeno.Oik.Web.Infrastructure.Models
{
    /// <summary>
    /// The date of this build: when the application's assembly was written.
    /// </summary>
    public class AppBuildInfo
    {
        public DateTime DateTime { get; } = File.GetLastWriteTime(typeof(AppBuildInfo).Assembly.Location);
    }
}
