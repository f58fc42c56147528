/*
 * Exposes the read-only telemetry endpoints under api/tm, each guarded by the "Tm" authorization
 * policy. Every action forwards its bound request to MediatR and returns the handler's response.
 * ActionResult<T> wraps that response in an object result, which is a 200 by default. All query
 * logic lives in the per-feature request handlers.
 */
using System;
using System.Threading.Tasks;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Belbeno.Oik.Web.Features.Tm
{
    /// <summary>
    /// ApiController makes ASP.NET Core answer with a 400 automatically when model validation
    /// fails, before the action runs.
    /// </summary>
    [ApiController]
    [Route("api/tm")]
    [Authorize("Tm")]
    public class TmController : ControllerBase
    {
        private readonly IMediator _mediator;

        /// <summary>
        /// The mediator is the only dependency, and each action reaches its handler through it by
        /// request type.
        /// </summary>
        public TmController(IMediator mediator)
        {
            _mediator = mediator;
        }

        [HttpGet]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        public async Task<ActionResult<QueryTm.Response>> ShowTm([FromQuery] QueryTm.Request request)
        {
            var response = await _mediator.Send(request);
            return response;
        }

        /// <summary>
        /// This request carries no input, so a new instance is sent on every call.
        /// </summary>
        [HttpGet("lists")]
        [ProducesResponseType(200)]
        public async Task<ActionResult<QueryTmTagLists.Response>> ShowTmTagLists()
        {
            var response = await _mediator.Send(new QueryTmTagLists.Request());
            return response;
        }

        /// <summary>
        /// Because of the guid constraint, a non-GUID id matches no route, and ASP.NET Core returns
        /// 404 without reaching the handler.
        /// </summary>
        [HttpGet("lists/{id:guid}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        public async Task<ActionResult<QueryTmTagList.Response>> GetTmTagList([FromRoute] QueryTmTagList.Request request)
        {
            var response = await _mediator.Send(request);
            return response;
        }

        [HttpGet("info")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        public async Task<ActionResult<QueryTmInfo.Response>> ShowInfo([FromQuery] QueryTmInfo.Request request)
        {
            var response = await _mediator.Send(request);
            return response;
        }

        /// <summary>
        /// The s and a query keys bind to QueryTmValues.Request through its FromQuery names.
        /// </summary>
        [HttpGet("values")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        public async Task<ActionResult<QueryTmValues.Response>> ShowValues([FromQuery] QueryTmValues.Request request)
        {
            var response = await _mediator.Send(request);
            return response;
        }

        /// <summary>
        /// Like the lists endpoint, both class endpoints send an empty new request.
        /// </summary>
        [HttpGet("classes/status")]
        [ProducesResponseType(200)]
        public async Task<ActionResult<QueryTmClassesStatus.Response>> GetStatusClasses()
        {
            var response = await _mediator.Send(new QueryTmClassesStatus.Request());
            return response;
        }

        [HttpGet("classes/analog")]
        [ProducesResponseType(200)]
        public async Task<ActionResult<QueryTmClassesAnalog.Response>> GetAnalogClasses()
        {
            var response = await _mediator.Send(new QueryTmClassesAnalog.Request());
            return response;
        }

        /// <summary>
        /// The two lookup actions bind their requests from the query string, just as ShowValues
        /// does.
        /// </summary>
        [HttpGet("lookup/status")]
        [ProducesResponseType(200)]
        public async Task<ActionResult<QueryTmStatusLookup.Response>> GetTmStatusLookup(
            [FromQuery] QueryTmStatusLookup.Request request)
        {
            var response = await _mediator.Send(request);
            return response;
        }

        [HttpGet("lookup/analog")]
        [ProducesResponseType(200)]
        public async Task<ActionResult<QueryTmAnalogLookup.Response>> GetTmAnalogLookup(
            [FromQuery] QueryTmAnalogLookup.Request request)
        {
            var response = await _mediator.Send(request);
            return response;
        }
    }
}
