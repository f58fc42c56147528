/*
 * Holds two parallel queries that list the status classes and the analog classes through the
 * current user's OikDataApi. Each has an empty request, a response of id and name pairs under
 * "cl", and a handler that maps the server's classes with AutoMapper. The two differ only in the
 * API call and the DTO type.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Belbeno.Oik.Web.Infrastructure.Services;
using MediatR;
using Newtonsoft.Json;

namespace Belbeno.Oik.Web.Features.Tm
{
    /// <summary>
    /// The status classes the TM server defines.
    /// </summary>
    public class QueryTmClassesStatus
    {
        public class Request : IRequest<Response>
        {
        }

        public class Response
        {
            [JsonProperty("cl")]
            public List<TmClassStatusDto> Classes { get; init; }

            /// <summary>
            /// Nested inside each query, so the status and analog class DTOs are distinct types,
            /// and each is mapped separately.
            /// </summary>
            public class TmClassStatusDto
            {
                [JsonProperty("id")]
                public int Id { get; init; }
                [JsonProperty("n")]
                public string Name { get; init; }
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
                // Throws ForbiddenException when there is no session and anonymous access is off,
                // before the server is asked.
                var infr = _userService.GetCurrentUserInfrastructure();
                var classes = await infr.OikDataApi.GetStatusClasses();
                return new Response { Classes = _mapper.Map<List<Response.TmClassStatusDto>>(classes) };
            }
        }
    }

    /// <summary>
    /// The analog classes the TM server defines.
    /// </summary>
    public class QueryTmClassesAnalog
    {
        public class Request : IRequest<Response>
        {
        }

        public class Response
        {
            [JsonProperty("cl")]
            public List<TmClassAnalogDto> Classes { get; init; }

            /// <summary>
            /// Has the same shape as the status class DTO but is a separate type, so changing one
            /// leaves the other as it is.
            /// </summary>
            public class TmClassAnalogDto
            {
                [JsonProperty("id")]
                public int Id { get; init; }
                [JsonProperty("n")]
                public string Name { get; init; }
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
                var classes = await infr.OikDataApi.GetAnalogClasses();
                return new Response { Classes = _mapper.Map<List<Response.TmClassAnalogDto>>(classes) };
            }
        }
    }
}
