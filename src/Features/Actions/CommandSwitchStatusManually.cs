/*
 * Parses the "s" string into a status tag and passes it, with the AlsoBlockManually flag, to
 * OikDataApi.SwitchStatusManually for the current user's infrastructure. The handler sends no
 * status refresh before this call.
 */
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using MediatR;
using Newtonsoft.Json;
using Belbeno.Oik.Web.Infrastructure.Services;
using Belbeno.Oik.Tm.Interfaces;

namespace Belbeno.Oik.Web.Features.Actions
{
    public class CommandSwitchStatusManually
    {
        public class Request : IRequest
        {
            [JsonProperty("s")]
            public string Status { get; init; } = default!;

            /// <summary>
            /// This property has no JsonProperty name, so it binds by its own name; if it is
            /// omitted, it stays false.
            /// </summary>
            public bool AlsoBlockManually { get; init; }
        }

        public class RequestValidator : AbstractValidator<Request>
        {
            public RequestValidator()
            {
                RuleFor(q => q.Status).NotNull().NotEmpty();
            }
        }

        public class Handler : AsyncRequestHandler<Request>
        {
            private readonly UserService _userService;

            public Handler(UserService userService)
            {
                _userService = userService;
            }

            protected override async Task Handle(Request request, CancellationToken cancellationToken)
            {
                var infr = _userService.GetCurrentUserInfrastructure();
                // The validator only requires the string to be non-empty; the parser handles its
                // format.
                var tmStatus = TmTagsParser.ParseTmStatus(request.Status);
                await infr.OikDataApi.SwitchStatusManually(tmStatus, request.AlsoBlockManually);
            }
        }
    }
}
