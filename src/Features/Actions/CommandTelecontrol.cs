/*
 * Issues a switch-off or switch-on command for one status after a chain of checks. The handler
 * parses the tag and refreshes it with UpdateStatus before TmTelecontrolService validates it. It
 * then checks the script conditions for the chosen command, and only then executes the command.
 * Each refusal or failure is reported by throwing ResponseException with a message for the user; a
 * normal return means the service reported Ok.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using MediatR;
using Newtonsoft.Json;
using Belbeno.Oik.Tm.Interfaces;
using Belbeno.Oik.Tm.Services;
using Belbeno.Oik.Tm.Utils;
using Belbeno.Oik.Web.Infrastructure.Services;
using Newtonsoft.Json.Converters;

namespace Belbeno.Oik.Web.Features.Actions
{
    public class CommandTelecontrol
    {
        public class Request : IRequest
        {
            [JsonProperty("s")]
            public string Status { get; init; } = default!;
            
            /// <summary>
            /// The enum is nullable so that a missing "cmd" fails the NotNull rule instead of
            /// silently defaulting to 0, which is SwitchOff.
            /// </summary>
            [JsonProperty("cmd")]
            public TmControlCommand? ControlCommand { get; init; }
        }

        public class RequestValidator : AbstractValidator<Request>
        {
            public RequestValidator()
            {
                RuleFor(q => q.Status).NotNull().NotEmpty();
                RuleFor(q => q.ControlCommand).NotNull().IsInEnum();
            }
        }

        /// <summary>
        /// A separate exception type carries the text to report to the caller, so these refusals
        /// can be told apart from other errors.
        /// </summary>
        public class ResponseException : Exception
        {
            public ResponseException(string message) : base(message) { }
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
                var telecontrolService = new TmTelecontrolService(infr, infr.OikDataApi);
                var tmStatus = TmTagsParser.ParseTmStatus(request.Status);
                // The refresh finishes before Validate and the script check read the tag.
                await infr.OikDataApi.UpdateStatus(tmStatus);
                var validationResult = telecontrolService.Validate(tmStatus);
                switch (validationResult)
                {
                    case TmTelecontrolValidationResult.OnLineCheckOrTelemetryLocked:
                        throw new ResponseException("Для данного сигнала не определено телеуправление");
                    case TmTelecontrolValidationResult.NoRoleAssigned:
                        throw new ResponseException("Недостаточно прав для телеуправления");
                    case TmTelecontrolValidationResult.PositionIncorrect:
                        throw new ResponseException("Телеуправление невозможно — нет достоверной информации о положении");
                    // Any validation result other than the three listed cases lets the command go
                    // ahead.
                    default:
                        // The command is passed as its number: SwitchOff is 0 and SwitchOn is 1.
                        var (isScriptMet, checkResults) = await telecontrolService.CheckScriptExplicitly(tmStatus, (int) request.ControlCommand.Value);
                        if (!isScriptMet)
                        {
                            var message = "Выдача ТУ запрещена следующими условиями:";
                            // Each condition is appended on its own line, marked ✓ if met and ✘ if
                            // not, so two results give the header plus two lines. A null list
                            // leaves only the header.
                            checkResults?.ForEach(c => message += $"\n{(c.IsConditionMet ? "✓" : "✘")} {c.Text}");
                            throw new ResponseException(message);
                        }

                        var result = await telecontrolService.ExecuteExplicitly(tmStatus, (int) request.ControlCommand.Value, false);
                        if (result != TmTelecontrolResult.Ok)
                            throw new ResponseException($"Ошибка команды ТУ: {result.GetDescription()}");
                        break;
                }
            }
        }
    }

    /// <summary>
    /// With StringEnumConverter, the commands are written to JSON as their names; the explicit
    /// numbers are what the handlers cast and pass to the service.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum TmControlCommand
    {
        SwitchOff = 0,
        SwitchOn = 1,
    }
}
