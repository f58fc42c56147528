/*
 * Serves one document's SVG at api/svg/{id}.svg to authorized users by sending the request to its
 * MediatR handler.
 */
using System.Threading.Tasks;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Belbeno.Oik.Web.Features.Documents
{
  [ApiController]
  [Route("api/svg")]
  [Authorize]
  public class SvgController : ControllerBase
  {
    private readonly IMediator _mediator;

    public SvgController(IMediator mediator)
    {
      _mediator = mediator;
    }

    [HttpGet("{id:guid}.svg")]
    [ProducesResponseType(200)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<ActionResult> GetSvgContent([FromRoute] QuerySvgContent.Request request)
    {
      var query = await _mediator.Send(request);

      // The decoded text goes out with the image/svg+xml content type so that it can be shown as
      // an image.
      return Content(query, "image/svg+xml");
    }
  }
}
