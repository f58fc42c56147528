/*
 * Returns the current Elix of the events source for the current user's infrastructure. The value
 * is read through OikDataApi and copied by AutoMapper into a DTO whose R and M are matched to the
 * source members by name.
 */
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using MediatR;
using Belbeno.Oik.Web.Infrastructure.Services;

namespace Belbeno.Oik.Web.Features.Events
{
    public class QueryElix
    {
        public class Request : IRequest<Response>
        { }

        public class Response
        {
            public Dto Elix { get; init; }
            
            public class Dto
            {
                public uint R { get; init; }
                public uint M { get; init; }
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

            /// <summary>
            /// Nothing from the request is used, so each call reads a fresh value. QueryLatest
            /// reads the same value before it fetches events.
            /// </summary>
            public async Task<Response> Handle(Request request, CancellationToken cancellationToken)
            {
                var infr = _userService.GetCurrentUserInfrastructure();

                var elix = await infr.OikDataApi.GetCurrentEventsElix();

                return new Response
                {
                    Elix = _mapper.Map<Response.Dto>(elix)
                };
            }
        }
    }
}
