/*
 * Exposes two read-only endpoints under api/plan-charts that callers must be authenticated to use,
 * and each one just forwards a request to MediatR and returns the handler's response. The list
 * action builds an empty request itself, while the single-chart action binds its request from the
 * route.
 */
using System.Threading.Tasks;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;


namespace Belbeno.Oik.Web.Features.PlannedCharts
{
    [ApiController]
    [Route("api/plan-charts")]
    [Authorize]
    public class PlannedChartsController : ControllerBase
    {
        private readonly IMediator _mediator;
        
        public PlannedChartsController(IMediator mediator)
        {
            _mediator = mediator;
        }

        [HttpGet]
        [ProducesResponseType(200)]
        public async Task<ActionResult<QueryPlannedChartsList.Response>> GetPlanCharts()
        {
            var result = await _mediator.Send(new QueryPlannedChartsList.Request());
            return result;
        }

        /// <summary>
        /// The guid constraint keeps non-guid ids from matching this route, so such calls never
        /// reach the handler.
        /// </summary>
        [HttpGet("{id:guid}")]
        [ProducesResponseType(200)]
        [ProducesResponseType(403)]
        public async Task<ActionResult<QueryPlannedChart.Response>> GetPlannedChart([FromRoute] QueryPlannedChart.Request request)
        {
            var result = await _mediator.Send(request);
            return result;
        }
    }
}
