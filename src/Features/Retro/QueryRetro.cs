/*
 * Answers archive queries for a single analog tag over any period the caller chooses. It also
 * hosts the controller that serves both this query and the fixed-interval QueryPdcRetro, plus the
 * AutoMapper profile and the compact JSON DTO that both queries return. Requests are bound from
 * the query string and sent through MediatR. The handler reads values through the current user's
 * data API and maps each TmAnalogRetro entry to an AnalogRetroDto.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AutoMapper;
using FluentValidation;
using Belbeno.Oik.Tm.Interfaces;
using Belbeno.Oik.Web.Infrastructure.Services;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;


namespace Belbeno.Oik.Web.Features.Retro
{
    public class QueryRetro
    {
        public class Request : IRequest<Response>
        {
            public string? Analog { get; init; }
            public DateTime? StartTime { get; init; }
            public DateTime? EndTime { get; init; }
            public int Step { get; init; }
            

            /// <summary>
            /// Passed unchanged as the third argument to GetAnalogRetro; when the query string
            /// omits it, the value is 0.
            /// </summary>
            public int RetroIndex { get; init; }
        }
        
        public class RequestValidator : AbstractValidator<Request>
        {
            public RequestValidator()
            {
                RuleFor(q => q.Analog).NotNull().NotEmpty();
                RuleFor(q => q.StartTime).NotNull();
                // GreaterThan is strict, so an end time equal to the start time is rejected, and
                // so is a missing end time.
                RuleFor(q => q.EndTime)
                    .NotNull()
                    .GreaterThan(q => q.StartTime);
                // This is the same inclusive step range that the fixed-interval query uses.
                RuleFor(q => q.Step).InclusiveBetween(0, 2419200);
            }
        }                

        public class Response

        {
            public List<AnalogRetroDto> Retro { get; init; } = default!;
        }
        
        public class Handler : IRequestHandler<Request, Response>
        {
            
            private readonly UserService _userService;
            private readonly IMapper _mapper;

            public Handler(UserService userService, IMapper mapper)
            {
                _userService = userService;
                _mapper = mapper;
            }


            public async Task<Response> Handle(Request request, System.Threading.CancellationToken cancellationToken)
            {
                var belbeno = _userService.GetCurrentUserInfrastructure();
                // StartTime and EndTime are unwrapped with Value, which throws
                // InvalidOperationException if either is null; the validator's NotNull rules are
                // what keep them filled.
                var retroValues = await belbeno.OikDataApi.GetAnalogRetro(
                    TmTagsParser.ParseTmAnalog(request.Analog!), 
                    new TmAnalogRetroFilter(request.StartTime!.Value, request.EndTime!.Value, request.Step),
                    request.RetroIndex);
                return new Response {Retro = _mapper.Map<List<AnalogRetroDto>>(retroValues)};
            }
        }        
    }
    
    [ApiController]
    [Route("api/retro")]
    [Authorize(Policy = "Retro")]
    public class RetroController : ControllerBase
    {
        private readonly IMediator _mediator;
        
        public RetroController(IMediator mediator)
        {
            _mediator = mediator;
        }

        [HttpGet]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        public async Task<ActionResult<QueryRetro.Response>> GetRetro([FromQuery] QueryRetro.Request request)
        {
            var result = await _mediator.Send(request);
            return result;
        }

        /// <summary>
        /// Despite the "today" route, a request without TimeInterval falls into the two-day default
        /// window of QueryPdcRetro.
        /// </summary>
        [HttpGet("today")]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        public async Task<ActionResult<QueryPdcRetro.Response>> GetTodayRetro([FromQuery] QueryPdcRetro.Request request)
        {
            var result = await _mediator.Send(request);
            return result;
        }
    }

    public class RetroMapProfile : Profile
    {

        public RetroMapProfile()
        {
            // AutoMapper fills AnalogRetroDto members from the TmAnalogRetro members with matching
            // names; because IsUnreliable ignores default values, false is left out of the JSON
            // output.
            CreateMap<TmAnalogRetro, AnalogRetroDto>();
        }
        
    }

    /// <summary>
    /// Значение аналоговой величины и момент его регистрации (архивирования)
    /// </summary>
    public class AnalogRetroDto
    {
        /// <summary>
        /// Значение
        /// </summary>
        [JsonProperty("v")]
        public float Value { get; init; }
        
        /// <summary>
        /// Момент архивирования, en-US: datetime
        /// </summary>
        [JsonProperty("t")]
        public DateTime? Time { get; init; }
        
        /// <summary>
        /// Флаг недостоверности
        /// </summary>
        [JsonProperty("isU", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool IsUnreliable { get; init; }
    }    
}
