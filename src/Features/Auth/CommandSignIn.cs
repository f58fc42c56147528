/*
 * Handles sign-in. AuthController accepts the short-keyed user name and password, MediatR passes
 * them to Handler, and Handler asks UserService to open the user's own TM and RB connections. On
 * success the caller gets the session token; on failure Handler throws ResponseException, whose
 * message includes Tms.GetLastError(). The controller is marked AllowAnonymous because the caller
 * has no token yet.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Belbeno.Oik.Tm.Utils;
using Belbeno.Oik.Web.Infrastructure.Services;
using FluentValidation;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace Belbeno.Oik.Web.Features.Auth
{
    /// <summary>
    /// Signs a user in with the TM server's credentials and answers a token for the session.
    /// </summary>
    public class CommandSignIn
    {
        public class Request : IRequest<Response>
        {
            [JsonProperty("u")]
            public string User { get; init; } = default!;

            [JsonProperty("p")]
            public string Password { get; init; } = default!;
        }

        public class RequestValidator : AbstractValidator<Request>
        {
            public RequestValidator()
            {
                RuleFor(q => q.User).NotNull().NotEmpty();
                RuleFor(q => q.Password).NotNull().NotEmpty();
            }
        }

        public class Response
        {
            [JsonProperty("token")]
            public string Token { get; init; } = default!;
        }

        public class ResponseException : Exception
        {
            public ResponseException(string message) : base(message) { }
        }

        public class Handler : IRequestHandler<Request, Response>
        {
            private readonly UserService _userService;

            public Handler(UserService userService)
            {
                _userService = userService;
            }

            public Task<Response> Handle(Request request, CancellationToken cancellationToken)
            {
                // SignIn returns null when the TM connection, the RB connection or the SQL
                // redirector fails. The last TM error is read right after that, before any other
                // call can replace it.
                var token = _userService.SignIn(request.User, request.Password);
                if (token == null)
                    throw new ResponseException($"Вход не выполнен: {Tms.GetLastError()}");
                // The work is synchronous, so the result is wrapped in a completed task instead of
                // being awaited.
                return Task.FromResult(new Response { Token = token });
            }
        }
    }

    [ApiController]
    [Route("api/auth")]
    [AllowAnonymous]
    public class AuthController : ControllerBase
    {
        private readonly IMediator _mediator;

        public AuthController(IMediator mediator)
        {
            _mediator = mediator;
        }

        [HttpPost]
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        public async Task<ActionResult<CommandSignIn.Response>> SignIn(CommandSignIn.Request request)
        {
            var response = await _mediator.Send(request);
            return response;
        }
    }
}
