/*
 * Answers a query for the current values of status signals and analog measurements named in two
 * query-string lists. The handler parses each list into model objects, passes them to the current
 * user's data API update calls, and awaits both calls together. It then maps the same objects to
 * compact DTOs whose JSON uses one- or two-letter keys. The validator fails only when both lists
 * are null or empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using FluentValidation;
using Belbeno.Oik.Tm;
using Belbeno.Oik.Tm.Interfaces;
using Belbeno.Oik.Web.Infrastructure.Services;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Belbeno.Oik.Web.Features.Tm
{
    public class QueryTmValues
    {
        public class Request : IRequest<Response>
        {
            /// <summary>
            /// Query keys are single letters, matching the "s" and "a" keys used in the response
            /// JSON.
            /// </summary>
            [FromQuery(Name = "s")]
            public string Statuses { get; init; }

            [FromQuery(Name = "a")]
            public string Analogs { get; init; }
        }

        public class RequestValidator : AbstractValidator<Request>
        {
            public RequestValidator()
            {
                // The rule targets the whole request so that one check can see both fields; it
                // passes when at least one list is non-empty.
                RuleFor(q => q)
                    .Must(q => !string.IsNullOrEmpty(q.Statuses) || !string.IsNullOrEmpty(q.Analogs))
                    .WithMessage("Требуется задать хотя бы один сигнал или измерение");
            }
        }

        public class Response
        {
            [JsonProperty("s")]
            public List<StatusDto> Statuses { get; init; }

            [JsonProperty("a")]
            public List<AnalogDto> Analogs { get; init; }

            public class StatusDto
            {
                [JsonProperty("s")]
                public int Status { get; init; }

                /// <summary>
                /// With Ignore, zero flags and an unset DateTime are left out of the JSON, so a
                /// client must read a missing key as the default value.
                /// </summary>
                [JsonProperty("f", DefaultValueHandling = DefaultValueHandling.Ignore)]
                public TmFlags Flags { get; init; }

                [JsonProperty("s2", DefaultValueHandling = DefaultValueHandling.Ignore)]
                public TmS2Flags S2Flags { get; init; }

                [JsonProperty("t", DefaultValueHandling = DefaultValueHandling.Ignore)]
                [JsonConverter(typeof(UnixDateTimeConverter))]
                public System.DateTime ChangeTime { get; init; }
            }

            public class AnalogDto
            {
                /// <summary>
                /// Value has no Ignore setting, so it is written even when it is 0.
                /// </summary>
                [JsonProperty("v")]
                public float Value { get; init; }

                [JsonProperty("f", DefaultValueHandling = DefaultValueHandling.Ignore)]
                public TmFlags Flags { get; init; }

                [JsonProperty("t", DefaultValueHandling = DefaultValueHandling.Ignore)]
                [JsonConverter(typeof(UnixDateTimeConverter))]
                public System.DateTime ChangeTime { get; init; }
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
                var infrastructure = _userService.GetCurrentUserInfrastructure(false);

                // ToList materializes each parse once, so the update calls and the later mapping
                // work on the same object instances.
                var tmStatuses = TmTagsParser.ParseTmStatusList(request.Statuses).ToList();
                var tmAnalogs = TmTagsParser.ParseTmAnalogList(request.Analogs).ToList();

                // Both updates run concurrently, and mapping starts only after both have
                // completed.
                await Task.WhenAll(
                    infrastructure.OikDataApi.UpdateAnalogs(tmAnalogs),
                    infrastructure.OikDataApi.UpdateStatuses(tmStatuses));

                // These maps come from TmMapProfile and copy members by name.
                return new Response
                {
                    Statuses = _mapper.Map<List<Response.StatusDto>>(tmStatuses),
                    Analogs = _mapper.Map<List<Response.AnalogDto>>(tmAnalogs)
                };
            }
        }
    }
}
