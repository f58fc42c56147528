/*
 * Gives clients under the "Events" authorization policy three event reads: the current event
 * counter, the latest events, and an archive search by time range and filters. Each action
 * forwards its request to MediatR and returns the handler's response as a 200 result.
 */
using System;
using System.Threading.Tasks;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Belbeno.Oik.Tm.Interfaces;

namespace Belbeno.Oik.Web.Features.Events
{
    [ApiController]
    [Route("api/events")]
    [Authorize(Policy = "Events")]
    public class EventsController : ControllerBase
    {
        private readonly IMediator _mediator;
        public EventsController(IMediator mediator)
        {
            _mediator = mediator;
        }

        [HttpGet("elix")]
        [ProducesResponseType(200)]
        public async Task<ActionResult<QueryElix.Response>> GetElix()
        {
            var response = await _mediator.Send(new QueryElix.Request());
            return response;
        }

        [HttpGet("latest")]
        [ProducesResponseType(200)]
        public async Task<ActionResult<QueryLatest.Response>> GetLatest([FromQuery]QueryLatest.Request request)
        {
            var response = await _mediator.Send(request);
            return response;
        }

        [HttpGet("archive")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        public async Task<ActionResult<QueryArchive.Response>> GetArchive([FromQuery]QueryArchive.Request request)
        {
            var response = await _mediator.Send(request);
            return response;
        }
    }
}
