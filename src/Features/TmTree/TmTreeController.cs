/*
 * Lets callers browse the hierarchy of channels, the RTUs inside each channel, and each RTU's
 * statuses and analogs under api/tm-tree, behind the Tm policy. The route segments nest in that
 * order: channelId, then rtuId, then an "s" or "a" suffix. QueryTags resolves the names for a
 * single channel and RTU pair. TmTreeMapProfile maps the TmChannel, TmRtu, TmStatus and TmAnalog
 * types to the Dto classes nested in each query's response.
 */
using System.Threading.Tasks;
using AutoMapper;
using FluentValidation;
using Belbeno.Oik.Tm.Interfaces;
using Belbeno.Oik.Web.Infrastructure.Services;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using ZymLabs.NSwag.FluentValidation;


namespace Belbeno.Oik.Web.Features.TmTree
{
    public class QueryTags
    {
        public class Request : IRequest<Response>
        {
            /// <summary>
            /// Both ids are nullable, so the validator's NotNull rules can reject a missing value
            /// instead of silently accepting 0.
            /// </summary>
            public int? ChannelId { get; init; }
            public int? RtuId { get; init; }
        }
        
        public class RequestValidator : AbstractValidator<Request>
        {
            public RequestValidator()
            {
                // A channel id must be between 0 and 254 and an RTU id between 1 and 255, both
                // inclusive; for example, RTU 0 is rejected.
                RuleFor(q => q.ChannelId).NotNull().InclusiveBetween(0, 254);
                RuleFor(q => q.RtuId).NotNull().InclusiveBetween(1, 255);
            }
        }                

        public class Response

        {
            [JsonProperty("chId")]
            public int ChannelId { get; init; }
            [JsonProperty("chN")]
            public string? ChannelName { get; init; }
            [JsonProperty("rtuId")]
            public int RtuId { get; init; }
            [JsonProperty("rtuN")]
            public string? RtuName { get; init; }
        }
        
        public class Handler : IRequestHandler<Request, Response>
        {
            
            private readonly UserService _userService;
            

            public Handler(UserService userService)
            {
                _userService = userService;
            }


            public async Task<Response> Handle(Request request, System.Threading.CancellationToken cancellationToken)
            {
                ICommonInfrastructure belbeno = _userService.GetCurrentUserInfrastructure();
                // The two name lookups run one after the other, channel first. GetRtuName receives
                // the channel id as well as the RTU id, and the requested ids are echoed back next
                // to the names.
                var response = new Response
                {
                    ChannelId   = request.ChannelId!.Value,
                    ChannelName = await belbeno.OikDataApi.GetChannelName(request.ChannelId!.Value),
                    RtuId       = request.RtuId!.Value,
                    RtuName     = await belbeno.OikDataApi.GetRtuName(request.ChannelId!.Value, request.RtuId!.Value)
                };
                return response;
            }
        }        
    }
    
    [ApiController]
    [Route("api/tm-tree")]
    [Authorize(Policy = "Tm")]
    public class TmTreeController : ControllerBase
    {
        private readonly IMediator _mediator;
        
        public TmTreeController(IMediator mediator)
        {
            _mediator = mediator;
        }

        [HttpGet]
        public async Task<ActionResult<QueryChannels.Response>> GetChannels()
        {
            var result = await _mediator.Send(new QueryChannels.Request());
            return result;
        }

        /// <summary>
        /// The int constraint makes a non-numeric segment fail to match, so the request gets 404
        /// before any validation runs.
        /// </summary>
        [HttpGet("{channelId:int}")]
        public async Task<ActionResult<QueryRtus.Response>> GetRtus([FromRoute] QueryRtus.Request request)
        {
            var result = await _mediator.Send(request);
            return result;
        }

        /// <summary>
        /// Route values bind by name to ChannelId and RtuId, which then go through the range checks
        /// in QueryTags.RequestValidator.
        /// </summary>
        [HttpGet("{channelId:int}/{rtuId:int}")]
        public async Task<ActionResult<QueryTags.Response>> GetTags([FromRoute] QueryTags.Request request)
        {
            var result = await _mediator.Send(request);
            return result;
        }

        /// <summary>
        /// The trailing "s" and "a" segments decide whether statuses or analogs of the same RTU are
        /// listed.
        /// </summary>
        [HttpGet("{channelId:int}/{rtuId:int}/s")]
        public async Task<ActionResult<QueryStatuses.Response>> GetStatuses([FromRoute] QueryStatuses.Request request)
        {
            var result = await _mediator.Send(request);
            return result;
        }

        [HttpGet("{channelId:int}/{rtuId:int}/a")]
        public async Task<ActionResult<QueryAnalogs.Response>> GetAnalogs([FromRoute] QueryAnalogs.Request request)
        {
            var result = await _mediator.Send(request);
            return result;
        }
    }
    
    public class TmTreeMapProfile : Profile
    {

        public TmTreeMapProfile()
        {
            // Each mapping copies members with matching names from the data type into the nested
            // response Dto.
            CreateMap<TmChannel, QueryChannels.Response.Dto>();
            CreateMap<TmRtu, QueryRtus.Response.Dto>();
            CreateMap<TmStatus, QueryStatuses.Response.Dto>();
            CreateMap<TmAnalog, QueryAnalogs.Response.Dto>();
        }
        
    }
}
