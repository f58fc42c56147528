/*
 * Exposes three read-only GET endpoints over archived impulse data. Each endpoint binds its query
 * string to a request object and hands it to MediatR, which routes it to the matching
 * QueryInstant, QueryAverage or QueryTodayAverage handler. The controller does no work of its own:
 * it awaits the handler and returns the response object, which ActionResult<T> wraps as a 200
 * result.
 */
using System.Threading.Tasks;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Belbeno.Oik.Web.Features.ImpulseArchive
{
    /// <summary>
    /// Every action requires the authorization policy named Retro. The policy is applied at class
    /// level, so any action added here inherits it.
    /// </summary>
    [ApiController]
    [Route("api/impulse-archive")]
    [Authorize("Retro")]
    public class ImpulseArchiveController : ControllerBase
    {
        private readonly IMediator _mediator;

        public ImpulseArchiveController(IMediator mediator)
        {
            _mediator = mediator;
        }

        /// <summary>
        /// Данные ретро технологического параметра.
        /// </summary>
        /// <param name="request"></param> 
        [HttpGet("instant")]
        [ProducesResponseType(200)] // успешное выполнение запроса
        [ProducesResponseType(400)] // некорректные входные данные
        public async Task<ActionResult<QueryInstant.Response>> GetInstant([FromQuery] QueryInstant.Request request)
        {
            var response = await _mediator.Send(request);

            return response;
        }

        /// <summary>
        /// Архив за выбранный период ретро технологического параметра.
        /// </summary>
        /// <param name="request"></param>  
        [HttpGet("average")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        public async Task<ActionResult<QueryAverage.Response>> GetAverage([FromQuery] QueryAverage.Request request)
        {
            var response = await _mediator.Send(request);

            return response;
        }

        /// <summary>
        /// Архив за выбранный период ретро технологического параметра.
        /// </summary> 
        /// <param name="request"></param> 
        [HttpGet("today-average")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        public async Task<ActionResult<QueryTodayAverage.Response>> GetTodayAverage(
            [FromQuery] QueryTodayAverage.Request request)
        {
            // Only Analog and Step come from the query string here. The handler fixes the time
            // window itself, from DateTime.Today to DateTime.Now.
            var response = await _mediator.Send(request);

            return response;
        }
    }
}
