/*
 * Routes scheme requests under api/scheme to their MediatR handlers. Scheme JSON, bindings and
 * placards are fetched by document GUID, and scheme searches use a status or analog taken from the
 * path.
 */
using System.Threading.Tasks;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Belbeno.Oik.Web.Features.Documents
{
  [ApiController]
  [Route("api/scheme")]
  [Authorize]
  public class SchemeController : ControllerBase
  {
    private readonly IMediator _mediator;

    public SchemeController(IMediator mediator)
    {
      _mediator = mediator;
    }

    /// <summary>
    /// The guid constraint keeps any id that is not a GUID from matching this action at all.
    /// </summary>
    [HttpGet("{id:guid}.json")]
    [ProducesResponseType(200)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<ActionResult> GetScheme([FromRoute] QueryScheme.Request request)
    {
      // The route's id value binds to Request.Id because model binding matches names without
      // regard to case.
      var query = await _mediator.Send(request);

      // The stored JSON text is sent as is, with a JSON content type, instead of being serialized
      // again.
      return Content(query, "application/json");
    }

    [HttpGet("{id:guid}/bindings")]
    [ProducesResponseType(200)]
    [ProducesResponseType(403)]
    public async Task<ActionResult<QuerySchemeBindings.Response>> GetSchemeBindings(
      [FromRoute] QuerySchemeBindings.Request request)
    {
      var query = await _mediator.Send(request);

      return query;
    }

    [HttpGet("{id:guid}/placards")]
    [ProducesResponseType(200)]
    [ProducesResponseType(403)]
    public async Task<ActionResult<QuerySchemePlacards.Response>> GetSchemePlacards(
      [FromRoute] QuerySchemePlacards.Request request)
    {
      var query = await _mediator.Send(request);

      return query;
    }

    /// <summary>
    /// The path segment after find/s binds to Request.Status, and an empty segment does not match
    /// this route.
    /// </summary>
    [HttpGet("find/s/{status}")]
    [ProducesResponseType(200)]
    public async Task<ActionResult<QueryFindSchemesByTmStatus.Response>> FindSchemesByTmStatus(
      [FromRoute] QueryFindSchemesByTmStatus.Request request)
    {
      var query = await _mediator.Send(request);

      return query;
    }
    
    [HttpGet("find/a/{analog}")]
    [ProducesResponseType(200)]
    public async Task<ActionResult<QueryFindSchemesByTmAnalog.Response>> FindSchemesByTmAnalog(
      [FromRoute] QueryFindSchemesByTmAnalog.Request request)
    {
      var query = await _mediator.Send(request);

      return query;
    }
  }
}
