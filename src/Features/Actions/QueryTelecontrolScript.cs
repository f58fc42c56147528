/*
 * Runs the telecontrol script check for one status and command without executing anything. The "s"
 * and "cmd" query parameters are parsed, and the status is refreshed with UpdateStatus.
 * CheckScriptExplicitly is then called in the same order as in CommandTelecontrol's handler. The
 * reply holds the overall verdict and each condition, mapped through AutoMapper into ConditionDto.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using FluentValidation;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Belbeno.Oik.Tm.Interfaces;
using Belbeno.Oik.Tm.Services;
using Belbeno.Oik.Web.Infrastructure.Services;
using Newtonsoft.Json.Converters;

namespace Belbeno.Oik.Web.Features.Actions
{
    public class QueryTelecontrolScript
    {
        public class Request : IRequest<Response>
        {
            [FromQuery(Name = "s")]
            public string Status { get; init; } = default!;
            
            /// <summary>
            /// The query parameter reuses TmControlCommand; the validator requires it to be present
            /// and a defined member.
            /// </summary>
            [FromQuery(Name = "cmd")]
            public TmControlCommand? SwitchCommand { get; init; }
        }

        public class RequestValidator : AbstractValidator<Request>
        {
            public RequestValidator()
            {
                RuleFor(q => q.Status).NotNull().NotEmpty();
                RuleFor(q => q.SwitchCommand).NotNull().IsInEnum();
            }
        }

        public class Response
        {
            [JsonProperty("met")]
            public bool IsScriptMet { get; init; }
            
            [JsonProperty("cond")]
            public List<ConditionDto> Conditions { get; init; } = default!;

            /// <summary>
            /// Each entry mirrors one check result: whether that condition is met, and its text.
            /// </summary>
            public class ConditionDto
            {
                [JsonProperty("met")]
                public bool IsConditionMet { get; init; }
                
                [JsonProperty("t")]
                public string Text { get; init; } = default!;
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
                var telecontrolService = new TmTelecontrolService(infr, infr.OikDataApi);
                var tmStatus = TmTagsParser.ParseTmStatus(request.Status);
                // Refreshing before the check means the conditions are evaluated against the
                // status as just reloaded.
                await infr.OikDataApi.UpdateStatus(tmStatus);
                // The null-forgiving access relies on the NotNull rule for the command; the cast
                // gives 0 for SwitchOff and 1 for SwitchOn.
                var (isScriptMet, checkResults) = await telecontrolService.CheckScriptExplicitly(tmStatus, (int) request.SwitchCommand!.Value);
                return new Response
                {
                    IsScriptMet = isScriptMet,
                    Conditions = _mapper.Map<List<Response.ConditionDto>>(checkResults),
                };
            }
        }
    }
}
