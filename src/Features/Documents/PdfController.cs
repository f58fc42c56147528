/*
 * Serves a document's PDF bytes by sending the route id through MediatR and wrapping the returned
 * byte array as a file response.
 */
using System;
using System.Threading.Tasks;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Belbeno.Oik.Web.Features.Documents
{
    [ApiController]
    [Route("api/pdf")]
    [Authorize]
    public class PdfController : ControllerBase
    {
        private readonly IMediator _mediator;
        public PdfController(IMediator mediator)
        {
            _mediator = mediator;
        }

        [HttpGet("{id:guid}.pdf")]
        [ProducesResponseType(200)]
        [ProducesResponseType(403)]
        [ProducesResponseType(404)]
        public async Task<ActionResult> GetPdfContent([FromRoute]QueryPdfContent.Request request)
        {
            var response = await _mediator.Send(request);
            // FileContentResult takes a byte array, so the handler's result is sent as-is with the
            // PDF content type and no download file name.
            return new FileContentResult(response, "application/pdf");
        }
    }
}
