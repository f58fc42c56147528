/*
 * Regulates one analog value. The handler parses the "a" tag, reloads its properties and class
 * data, then reloads its current value, and validates it with TmTelecontrolService. It then
 * dispatches on RegulateCommand to a step up, a step down, a code, or a direct value. Any refusal,
 * unknown command or non-Ok result is thrown as ResponseException with a message for the user.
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
    public class CommandTeleregulate
    {
        public class Request : IRequest
        {
            [JsonProperty("a")]
            public string Analog { get; init; } = default!;
            
            [JsonProperty("cmd")]
            public TmRegulateCommand? RegulateCommand { get; init; }
            
            /// <summary>
            /// Code and Value have no JsonProperty names, so they bind by their own names; each
            /// matters only for its matching command.
            /// </summary>
            public int? Code { get; init; }
            
            public float? Value { get; init; }
        }

        public class RequestValidator : AbstractValidator<Request>
        {
            public RequestValidator()
            {
                RuleFor(q => q.Analog).NotNull().NotEmpty();
                RuleFor(q => q.RegulateCommand).NotNull().IsInEnum();

                // Code is required only for the Code command and Value only for the Value command;
                // StepUp and StepDown need neither, and an unused extra field is ignored.
                RuleFor(q => q.Code).NotNull().When(q => q.RegulateCommand == TmRegulateCommand.Code);
                
                RuleFor(q => q.Value).NotNull().When(q => q.RegulateCommand == TmRegulateCommand.Value);
            }
        }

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
                var tmAnalog = TmTagsParser.ParseTmAnalog(request.Analog);
                // Both reloads complete, in this order, before Validate is called on the analog.
                await infr.OikDataApi.UpdateTagPropertiesAndClassData(tmAnalog);
                await infr.OikDataApi.UpdateAnalog(tmAnalog);
                var validationResult = telecontrolService.Validate(tmAnalog);
                switch (validationResult)
                {
                    case TmTeleregulateValidationResult.NotAnalogOrNoLimits:
                        throw new ResponseException("Для данного измерения не определено регулирование");
                    case TmTeleregulateValidationResult.NoRoleAssigned:
                        throw new ResponseException("Недостаточно прав для регулирования");
                    case TmTeleregulateValidationResult.PositionIncorrect:
                        throw new ResponseException("Регулирование невозможно — нет достоверной информации о положении");
                    // Any validation result other than the three refusals lets regulation proceed.
                    default:
                        TmTelecontrolResult result;
                        // A null or undefined command matches none of the cases and reaches the
                        // default throw.
                        switch (request.RegulateCommand)
                        {
                            case TmRegulateCommand.StepUp:
                                result = await telecontrolService.TeleregulateByStepUp(tmAnalog);
                                break;
                            case TmRegulateCommand.StepDown:
                                result = await telecontrolService.TeleregulateByStepDown(tmAnalog);
                                break;
                            case TmRegulateCommand.Code:
                                // The null-forgiving access relies on the validator rule requiring
                                // Code for this command; with a null Code, .Value would throw
                                // InvalidOperationException.
                                result = await telecontrolService.TeleregulateByCode(tmAnalog, request.Code!.Value);
                                break;
                            case TmRegulateCommand.Value:
                                result = await telecontrolService.TeleregulateByValue(tmAnalog, request.Value!.Value);
                                break;
                            default:
                                throw new ResponseException("Неизвестная команда регулирования");
                        }
                        // All four branches share this single check of the service result.
                        if (result != TmTelecontrolResult.Ok)
                            throw new ResponseException($"Ошибка команды регулирования: {result.GetDescription()}");
                        break;
                }
            }
        }
    }
    
    /// <summary>
    /// Numbering starts at 1, so no command has the default value 0; with StringEnumConverter, the
    /// commands are written to JSON as names.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum TmRegulateCommand
    {
        Code = 1,
        Value = 2,
        StepUp = 3,
        StepDown = 4,
    }
}
