/*
 * Returns the most recent events. The handler reads the current Elix and builds a start point
 * Quantity positions behind it. It fetches events from that point through OikDataApi and maps them
 * to SharedEventDto-based DTOs.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using FluentValidation;
using MediatR;
using Newtonsoft.Json;
using Belbeno.Oik.Tm.Interfaces;
using Belbeno.Oik.Web.Infrastructure.Services;

namespace Belbeno.Oik.Web.Features.Events
{
    public class QueryLatest
    {
        public class Request : IRequest<Response>
        {
            /// <summary>
            /// Defaults to 10 when the query string omits it.
            /// </summary>
            public int? Quantity { get; init; } = 10;
        }

        public class RequestValidator : AbstractValidator<Request>
        {
            public RequestValidator()
            {
                // Both bounds are inclusive, so 1 and 9999 pass while 0 and 10000 fail.
                RuleFor(x => x.Quantity).InclusiveBetween(1, 9999);
            }
        }

        public class Response
        {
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

                // The subtraction below is taken on M through Math.Min, which keeps it from going
                // below zero, where an unsigned M would wrap around to a huge value.
                var elix = await infr.OikDataApi.GetCurrentEventsElix();
                // The start keeps R and moves M back by Quantity. For example M = 500 and Quantity
                // = 10 gives 490. If M is below Quantity, the start stops at 0. The second tuple
                // item, the new counter, is discarded.
                var (events, _) = await infr.OikDataApi.GetCurrentEvents(new TmEventElix(elix.R, elix.M - Math.Min(elix.M, (ulong)request.Quantity!.Value)));

                // The number of events mapped is whatever GetCurrentEvents returns from the start
                // point, and no further limit is applied here.
                return new Response
                {
                    Events = _mapper.Map<List<Response.Dto>>(events)
                };
            }
        }
    }
}
