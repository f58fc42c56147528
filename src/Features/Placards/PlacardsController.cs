/*
 * Serves placard data under api/placards to any authenticated user: the list of active placards,
 * the catalogue of placard types, and one type's SVG template. Each action builds or binds a
 * request, sends it through MediatR and returns the result.
 */
using System.Threading.Tasks;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Belbeno.Oik.Web.Features.Placards
{
    [ApiController]
    [Route("api/placards")]
    [Authorize]
    public class PlacardsController : ControllerBase
    {
        private readonly IMediator _mediator;

        public PlacardsController(IMediator mediator)
        {
            _mediator = mediator;
        }

        /// <summary>
        /// Получить список активных плакатов
        /// </summary>
        [HttpGet]
        [ProducesResponseType(200)]
        public async Task<ActionResult<QueryActivePlacards.Response>> GetActivePlacards()
        {
            var response = await _mediator.Send(new QueryActivePlacards.Request());

            return response;
        }
        
        /// <summary>
        /// Получить список возможных плакатов
        /// </summary>
        [HttpGet("types")]
        [ProducesResponseType(200)]
        public async Task<ActionResult<QueryPlacardTypes.Response>> GetPlacardTypes()
        {
            var response = await _mediator.Send(new QueryPlacardTypes.Request());

            return response;
        }

        /// <summary>
        /// Получить шаблон плаката
        /// </summary>
        /// <param name="request"></param>
        [HttpGet("{id:int}.svg")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        public async Task<ActionResult> GetPlacardContent([FromRoute] QueryPlacardImage.Request request)
        {
            var response = await _mediator.Send(request);

            // The handler returns the icon already decoded to text. It is therefore sent as a raw
            // string with the SVG content type instead of being serialized to JSON.
            return Content(response, "image/svg+xml");
        }
    }
}
