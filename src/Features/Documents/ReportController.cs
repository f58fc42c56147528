/*
 * Hosts the Telerik reporting REST service under api/report for authorized users and leaves it out
 * of the OpenAPI document. Each controller instance builds its service configuration from the
 * injected report resolver, with file-based storage.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NSwag.Annotations;
using Telerik.Reporting.Cache.File;
using Telerik.Reporting.Services;
using Telerik.Reporting.Services.AspNetCore;
using Telerik.Reporting.Services.Engine;

namespace Belbeno.Oik.Web.Features.Documents
{
  [ApiController]
  [Route("api/report")]
  [OpenApiIgnore]
  [Authorize]
  public class ReportController : ReportsControllerBase
  {
    public ReportController(IReportResolver reportResolver)
    {
      ReportServiceConfiguration = new ReportServiceConfiguration
      {
        HostAppId = "Belbeno.Oik.Web",
        ReportResolver = reportResolver,
        Storage = new FileStorage()
      };
    }
  }
}
