/*
 * Serves two authorized GET endpoints under api/alerts; each builds an empty request, sends it
 * through the injected MediatR mediator and returns the handler's response as the body.
 */
using System.Threading.Tasks;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using NSwag.Annotations;

namespace Belbeno.Oik.Web.Features.Alerts
{
  [ApiController]
  [Route("api/alerts")]
  [Authorize]
  public class AlertsController : ControllerBase
  {
    private readonly IMediator _mediator;

    public AlertsController(IMediator mediator)
    {
      _mediator = mediator;
    }

    [HttpGet]
    [ProducesResponseType(200)]
    public async Task<ActionResult<QueryAlerts.Response>> GetAlerts()
    {
      var query = await _mediator.Send(new QueryAlerts.Request());

      // The handler's response converts implicitly to ActionResult and is written out with status
      // 200.
      return query;
    }

    [HttpGet("digest")]
    [ProducesResponseType(200)]
    public async Task<ActionResult<QueryAlertsDigest.Response>> GetAlertsDigest()
    {
      var query = await _mediator.Send(new QueryAlertsDigest.Request());

      return query;
    }
  }
}
