/*
 * Searches the event archive for a time range, optionally narrowed by event types, importances,
 * status and analog addresses, and status classes. The handler builds a TmEventFilter from the
 * request and appends the parsed address lists and class ids. It fetches all matching events
 * through the user's OikDataApi. It then maps at most EventsLimit of them to DTOs while still
 * reporting the full count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using FluentValidation;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Belbeno.Oik.Tm.Interfaces;
using Belbeno.Oik.Tm.Utils;
using Belbeno.Oik.Web.Infrastructure.Services;

namespace Belbeno.Oik.Web.Features.Events
{
    public class QueryArchive
    {
        /// <summary>
        /// Caps how many events are sent back, while the whole result is still fetched and counted.
        /// </summary>
        private const int EventsLimit = 1000;

        public class Request : IRequest<Response>
        {
            [FromQuery(Name = "start")]
            public DateTime? StartTime { get; init; }

            [FromQuery(Name = "end")]
            public DateTime? EndTime { get; init; }

            [FromQuery(Name = "typ")]
            public TmEventTypes Types { get; init; }

            [FromQuery(Name = "imp")]
            public TmEventImportances Importances { get; init; }

            [FromQuery(Name = "s")]
            public string Statuses { get; init; }
            
            [FromQuery(Name = "a")]
            public string Analogs { get; init; }
            
            [FromQuery(Name = "cl")]
            public string StatusClassIds { get; init; }
        }

        public class RequestValidator : AbstractValidator<Request>
        {
            public RequestValidator()
            {
                RuleFor(x => x.StartTime).NotNull();
                // The end must be strictly later than the start, so equal times fail validation.
                RuleFor(x => x.EndTime).NotNull().GreaterThan(x => x.StartTime);
            }
        }

        public class Response
        {
            public int Count { get; init; }
            public int TotalCount { get; init; }

            [JsonProperty("ev")]
            public List<Dto> Events { get; init; }

            public class Dto : SharedEventDto
            {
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

            public async Task<Response> Handle(Request request, CancellationToken cancellationToken)
            {
                var infr = _userService.GetCurrentUserInfrastructure();

                var filter = new TmEventFilter(request.StartTime, request.EndTime, request.Types, request.Importances);
                
                // Status addresses and analog addresses are appended to one shared TmAddrList on
                // the filter.
                filter.TmAddrList.AddRange(TmTagsParser.ParseStatusTmAddrAddressList(request.Statuses));
                filter.TmAddrList.AddRange(TmTagsParser.ParseAnalogTmAddrAddressList(request.Analogs));
                if (!request.StatusClassIds.IsNullOrEmpty())
                {
                    // The class list is comma-separated and each entry goes through int.Parse. So
                    // "3,7" gives [3, 7], while a non-numeric entry such as "3,x" throws
                    // FormatException.
                    filter.TmStatusClassIdList = request.StatusClassIds.Split(',').Select(int.Parse).ToList();
                }
                    
                var events = (await infr.OikDataApi.GetEventsArchive(filter)).ToList();

                // For example, 1500 matching events give TotalCount 1500 and Count 1000, and only
                // the first 1000 events are mapped. With 200 events, both counts are 200.
                return new Response
                {
                    Count = Math.Min(events.Count, EventsLimit),
                    TotalCount = events.Count,
                    Events = _mapper.Map<List<Response.Dto>>(events.Take(EventsLimit))
                };
            }
        }
    }
}
