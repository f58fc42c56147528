/*
 * Reports the data server that the current user's data API is connected to, and that server's
 * clock. Each of two MediatR queries has an empty request, and its handler reads through the
 * infrastructure that UserService returns for the current user. ServerController exposes both
 * queries as GET endpoints under api/server for authenticated callers.
 */
using System.Threading.Tasks;
using Belbeno.Oik.Web.Infrastructure.Services;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;


namespace Belbeno.Oik.Web.Features.Server
{
    public class QueryServer
    {
        public class Request : IRequest<Response>
        {
        }
        
        public class Response
        {
            public string? Host { get; init; }
            public string? Server { get; init; }
            /// <summary>
            /// This is true only when a non-empty host name came back; the server name plays no
            /// part in it.
            /// </summary>
            public bool IsOnline { get; init; }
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
                var belbeno = _userService.GetCurrentUserInfrastructure();
                // GetCurrentServerName returns a pair that is split into host and server; only the
                // host decides what the response says.
                var (host, server) = await belbeno.OikDataApi.GetCurrentServerName();
                // A null or empty host counts as offline. Empty strings are returned instead of
                // the raw values, so clients always receive strings, and any server name that came
                // back is dropped.
                if (string.IsNullOrEmpty(host))
                {
                    return new Response
                    {
                        Host = "",
                        Server = "",
                        IsOnline = false
                    };
                }
                
                // The server name can still be null or empty here, because only the host was
                // checked.
                return new Response 
                {
                    Host = host,
                    Server = server,
                    IsOnline = true
                };
            }
        } 
    }
    
    public class QueryServerTime
    {
        public class Request : IRequest<Response>
        {
        }
        
        public class Response
        {
            /// <summary>
            /// Whatever GetSystemTime returns is passed through unchanged, including null.
            /// </summary>
            public System.DateTime? Time { get; init; }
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
                var belbeno = _userService.GetCurrentUserInfrastructure();
                // No conversion or fallback is applied, so a missing time reaches the client as a
                // null Time.
                var response = new Response
                {
                    Time = await belbeno.OikDataApi.GetSystemTime()
                };
                return response;
            }
        }        
    }
    
    [ApiController]
    [Route("api/server")]
    [Authorize]
    public class ServerController : ControllerBase
    {
        private readonly IMediator _mediator;
        
        public ServerController(IMediator mediator)
        {
            _mediator = mediator;
        }

        [HttpGet]
        [ProducesResponseType(200)]
        public async Task<ActionResult<QueryServer.Response>> QueryServer()
        {
            var result = await _mediator.Send(new QueryServer.Request());
            return result;
        }

        [HttpGet("time")]
        [ProducesResponseType(200)]
        public async Task<ActionResult<QueryServerTime.Response>> GetTime()
        {
            var result = await _mediator.Send(new QueryServerTime.Request());
            return result;
        }
    }

}
