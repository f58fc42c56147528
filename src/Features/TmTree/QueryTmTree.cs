/*
 * Walks the TM tree level by level: channels, then the RTUs of a channel, then the statuses or
 * analogs of one RTU. Each query calls the current user's OikDataApi and maps the result with
 * AutoMapper into DTOs with short JSON keys. Request ids are nullable, so a missing value reaches
 * the validator as null and fails NotNull instead of binding as 0; the handlers then unwrap the
 * ids with .Value. Channel ids run 0-254 and RTU ids 1-255, the same ranges TmTagsParser accepts.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AutoMapper;
using FluentValidation;
using Belbeno.Oik.Web.Infrastructure.Services;
using MediatR;
using Newtonsoft.Json;

namespace Belbeno.Oik.Web.Features.TmTree
{
    /// <summary>
    /// The channels of the TM tree.
    /// </summary>
    public class QueryChannels
    {
        public class Request : IRequest<Response>
        {
        }

        public class Response
        {
            /// <summary>
            /// Serialized under "ch", in the order GetTmTreeChannels returns; the handler does not
            /// sort.
            /// </summary>
            [JsonProperty("ch")]
            public List<Dto> Channels { get; init; }

            public class Dto
            {
                [JsonProperty("chId")]
                public int ChannelId { get; init; }
                [JsonProperty("n")]
                public string? Name { get; init; }
            }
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
                // Throws ForbiddenException when there is no session and anonymous access is off.
                var belbeno = _userService.GetCurrentUserInfrastructure();
                return new Response
                {
                    Channels = _mapper.Map<List<Response.Dto>>(await belbeno.OikDataApi.GetTmTreeChannels())
                };
            }
        }
    }

    /// <summary>
    /// The RTUs of one channel.
    /// </summary>
    public class QueryRtus
    {
        public class Request : IRequest<Response>
        {
            /// <summary>
            /// Nullable, so that an absent channel fails NotNull rather than defaulting to channel
            /// 0, which would pass the range check.
            /// </summary>
            public int? ChannelId { get; init; }
        }

        public class RequestValidator : AbstractValidator<Request>
        {
            public RequestValidator()
            {
                // For example, ChannelId 255 fails the range check and ChannelId 0 passes. The
                // handler relies on this rule having rejected null.
                RuleFor(q => q.ChannelId).NotNull().InclusiveBetween(0, 254);
            }
        }

        public class Response
        {
            [JsonProperty("rtu")]
            public List<Dto> Rtus { get; init; }

            public class Dto
            {
                [JsonProperty("rtuId")]
                public int RtuId { get; init; }
                [JsonProperty("n")]
                public string? Name { get; init; }
            }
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
                return new Response
                {
                    Rtus = _mapper.Map<List<Response.Dto>>(await belbeno.OikDataApi.GetTmTreeRtus(request.ChannelId!.Value))
                };
            }
        }
    }

    /// <summary>
    /// The statuses of one RTU with their names; the tag is "ch:rtu:point".
    /// </summary>
    public class QueryStatuses
    {
        public class Request : IRequest<Response>
        {
            /// <summary>
            /// Both ids are nullable for the same reason as in QueryRtus: an absent value must fail
            /// validation, not become 0.
            /// </summary>
            public int? ChannelId { get; init; }
            public int? RtuId { get; init; }
        }

        public class RequestValidator : AbstractValidator<Request>
        {
            public RequestValidator()
            {
                RuleFor(q => q.ChannelId).NotNull().InclusiveBetween(0, 254);
                // RTU ids start at 1, unlike channels: RtuId 0 fails and 255 passes, matching
                // TmTagsParser's RTU range.
                RuleFor(q => q.RtuId).NotNull().InclusiveBetween(1, 255);
            }
        }

        public class Response
        {
            [JsonProperty("s")]
            public List<Dto> Statuses { get; init; }

            public class Dto
            {
                [JsonProperty("tm")]
                public string TmAddr { get; init; }
                [JsonProperty("n")]
                public string? Name { get; init; }
            }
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
                // Both ids are unwrapped here, so the call is made only with a channel and RTU
                // that the validator accepted.
                var statuses = await belbeno.OikDataApi.GetTmTreeStatuses(request.ChannelId!.Value, request.RtuId!.Value);
                return new Response { Statuses = _mapper.Map<List<Response.Dto>>(statuses) };
            }
        }
    }

    /// <summary>
    /// The analogs of one RTU with their names; the tag is "ch:rtu:point".
    /// </summary>
    public class QueryAnalogs
    {
        public class Request : IRequest<Response>
        {
            public int? ChannelId { get; init; }
            public int? RtuId { get; init; }
        }

        public class RequestValidator : AbstractValidator<Request>
        {
            public RequestValidator()
            {
                // Uses the same ranges as QueryStatuses, but the request types are separate, so a
                // change to one validator does not carry over to the other.
                RuleFor(q => q.ChannelId).NotNull().InclusiveBetween(0, 254);
                RuleFor(q => q.RtuId).NotNull().InclusiveBetween(1, 255);
            }
        }

        public class Response
        {
            [JsonProperty("a")]
            public List<Dto> Analogs { get; init; }

            /// <summary>
            /// Each analog carries only its tag and name; values come from QueryTm or the analog
            /// lookup.
            /// </summary>
            public class Dto
            {
                [JsonProperty("tm")]
                public string TmAddr { get; init; }
                [JsonProperty("n")]
                public string? Name { get; init; }
            }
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
                // Mirrors the status handler, calling GetTmTreeAnalogs with the same validated
                // ids.
                var analogs = await belbeno.OikDataApi.GetTmTreeAnalogs(request.ChannelId!.Value, request.RtuId!.Value);
                return new Response { Analogs = _mapper.Map<List<Response.Dto>>(analogs) };
            }
        }
    }
}
