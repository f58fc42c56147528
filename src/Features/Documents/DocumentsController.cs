/*
 * Exposes the document catalog and single-document lookups over HTTP to authorized callers. Each
 * action forwards its request to its MediatR handler and returns that handler's response unchanged
 * as a 200 result.
 */
using System;
using System.Threading.Tasks;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace Belbeno.Oik.Web.Features.Documents
{
    [ApiController]
    [Route("api/documents")]
    [Authorize]
    public class DocumentsController : ControllerBase
    {
        private readonly IMediator _mediator;
        public DocumentsController(IMediator mediator)
        {
            _mediator = mediator;
        }

        [HttpGet]
        [ProducesResponseType(200)]
        public async Task<ActionResult<QueryCatalog.Response>> GetDocumentCatalog()
        {
            var response = await _mediator.Send(new QueryCatalog.Request());
            return response;
        }

        /// <summary>
        /// The guid route constraint keeps a non-GUID id from ever reaching this action. A matching
        /// id is bound into the request's Id property.
        /// </summary>
        [HttpGet("{id:guid}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(403)]
        [ProducesResponseType(404)]
        public async Task<ActionResult<QueryDocument.Response>> GetDocument([FromRoute]QueryDocument.Request request)
        {
            var response = await _mediator.Send(request);
            return response;
        }
    }
}
