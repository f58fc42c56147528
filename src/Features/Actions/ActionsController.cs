/*
 * Exposes the action endpoints under api/actions. Each action hands its bound request to MediatR
 * and answers 200 with an empty body, except the telecontrol script, which returns the handler's
 * response. Every endpoint needs an authenticated caller because of the class-level Authorize,
 * plus the policy named on the method.
 */
using System.Threading.Tasks;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Belbeno.Oik.Web.Features.Actions
{
    /// <summary>
    /// Setting and switching statuses needs the "SetStatus" policy; telecontrol and teleregulation
    /// need "Telecontrol".
    /// </summary>
    [ApiController]
    [Route("api/actions")]
    [Authorize]
    public class ActionsController : ControllerBase
    {
        /// <summary>
        /// Routes each request to the handler registered for its type; the controller itself holds
        /// no other state.
        /// </summary>
        private readonly IMediator _mediator;

        public ActionsController(IMediator mediator)
        {
            _mediator = mediator;
        }

        [HttpPost("set-statuses")]
        [Authorize(Policy = "SetStatus")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        public async Task<ActionResult> SetStatuses(CommandSetStatuses.Request request)
        {
            // Any exception from the handler propagates out of the action, so Ok is reached only
            // after the command has completed.
            await _mediator.Send(request);
            return Ok();
        }

        [HttpPost("switch-status")]
        [Authorize(Policy = "SetStatus")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        public async Task<ActionResult> SwitchStatusManually(CommandSwitchStatusManually.Request request)
        {
            await _mediator.Send(request);
            return Ok();
        }

        [HttpGet("telecontrol/script")]
        [Authorize(Policy = "Telecontrol")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        public async Task<ActionResult<QueryTelecontrolScript.Response>> GetTelecontrolScript(
            [FromQuery] QueryTelecontrolScript.Request request)
        {
            // The Response converts implicitly to ActionResult<T>, so it is serialized as the 200
            // body.
            var response = await _mediator.Send(request);
            return response;
        }

        [HttpPost("telecontrol")]
        [Authorize(Policy = "Telecontrol")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        public async Task<ActionResult> Telecontrol(CommandTelecontrol.Request request)
        {
            await _mediator.Send(request);
            return Ok();
        }

        [HttpPost("teleregulate")]
        [Authorize(Policy = "Telecontrol")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        public async Task<ActionResult> Teleregulate(CommandTeleregulate.Request request)
        {
            await _mediator.Send(request);
            return Ok();
        }
    }
}
