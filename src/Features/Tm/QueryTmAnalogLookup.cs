/*
 * Searches analogs by a filter built from query parameters: optional flags, a comma-separated list
 * of class ids, and change-time and update-time conditions, each with a minute count. Handler
 * copies these into a TmAnalogFilter and passes it to OikDataApi.LookupAnalogs through the current
 * user's infrastructure. The result is mapped to SharedTmAnalogDto.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Belbeno.Oik.Tm.Interfaces;
using Belbeno.Oik.Web.Infrastructure.Services;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace Belbeno.Oik.Web.Features.Tm
{
    /// <summary>
    /// The analog twin of QueryTmStatusLookup: analogs by flags, classes and change or update time.
    /// </summary>
    public class QueryTmAnalogLookup
    {
        public class Request : IRequest<Response>
        {
            [FromQuery(Name = "f")]
            public TmFlags? Flags { get; init; }

            [FromQuery(Name = "cto")]
            public TmTagFilterTimeOption? ChangeTimeOption { get; init; }

            /// <summary>
            /// Defaults to 60 when ctm is absent, and it is passed to the filter even when no
            /// change-time option is given; the same holds for utm below.
            /// </summary>
            [FromQuery(Name = "ctm")]
            public int ChangeTimeMinutes { get; init; } = 60;

            [FromQuery(Name = "uto")]
            public TmTagFilterTimeOption? UpdateTimeOption { get; init; }

            [FromQuery(Name = "utm")]
            public int UpdateTimeMinutes { get; init; } = 60;

            [FromQuery(Name = "cl")]
            public string ClassIds { get; init; }
        }

        public class Response
        {
            [JsonProperty("a")]
            public List<SharedTmAnalogDto> Analogs { get; init; }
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

                var filter = TmAnalogFilter.Create();
                // Without cl, no class list is added. Each part goes through int.Parse, so "3,7"
                // adds classes 3 and 7, while "3,,7" throws FormatException on the empty part.
                if (request.ClassIds != null)
                    filter.AddClassIdList(request.ClassIds.Split(',').Select(int.Parse));
                // An absent f becomes the enum's zero value rather than being left unset on the
                // filter.
                filter.Flags = request.Flags.GetValueOrDefault();

                filter.AddChangeTime(request.ChangeTimeOption, request.ChangeTimeMinutes);
                filter.AddUpdateTime(request.UpdateTimeOption, request.UpdateTimeMinutes);

                var tmAnalogs = await infr.OikDataApi.LookupAnalogs(filter);

                return new Response {
                    Analogs = _mapper.Map<List<SharedTmAnalogDto>>(tmAnalogs)
                };
            }
        }
    }
}
