// Stand-in for the Telerik Reporting service (a commercial report renderer, not served by any
// registry). It renders nothing: its one endpoint resolves a report through the configured
// resolver and returns the report's definition as it is stored.
using Microsoft.AspNetCore.Mvc;
using Telerik.Reporting.Services;
using Telerik.Reporting.Services.Engine;

namespace Telerik.Reporting
{
    public class XmlReportSource
    {
        public string Xml { get; init; }
    }
}

namespace Telerik.Reporting.Cache.File
{
    public class FileStorage
    {
    }
}

namespace Telerik.Reporting.Services.Engine
{
    public interface IReportResolver
    {
        /// <summary>
        /// The report's source, or null when there is no such report.
        /// </summary>
        XmlReportSource Resolve(string report);
    }
}

namespace Telerik.Reporting.Services
{
    public class ReportServiceConfiguration
    {
        public string HostAppId { get; init; }
        public IReportResolver ReportResolver { get; init; }
        public Cache.File.FileStorage Storage { get; init; }
    }
}

namespace Telerik.Reporting.Services.AspNetCore
{
    public abstract class ReportsControllerBase : ControllerBase
    {
        protected ReportServiceConfiguration ReportServiceConfiguration { get; set; }

        [HttpGet("{report}")]
        public ActionResult GetReport(string report)
        {
            var source = ReportServiceConfiguration.ReportResolver.Resolve(report);
            return source == null ? NotFound() : Content(source.Xml, "application/xml");
        }
    }
}
