/*
 * Answers two MediatR queries about telemetry tags for the current user's infrastructure. The
 * first parses status and analog tag strings from query parameters "s" and "a" and fills in the
 * tags' properties, class data and current state through concurrent data API calls. It then maps
 * the tags to DTOs with short JSON names. The second builds a status filter from S2 status, flags,
 * change and update time windows and class ids, then returns the matching statuses. Both handlers
 * resolve the infrastructure per request through UserService and map through the injected
 * AutoMapper instance.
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
using FluentValidation;

namespace Belbeno.Oik.Web.Features.Tm
{
    public class QueryTmInfo
    {
        public class Request : IRequest<Response>
        {
            /// <summary>
            /// Both strings stay raw here and are parsed only in the handler by TmTagsParser; one
            /// of them may be missing as long as the other is set.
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
                // The rule targets the whole request because its condition spans two properties.
                // It fails only when both strings are null or empty, for example s="" and a
                // absent.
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
                /// <summary>
                /// DefaultValueHandling.Ignore omits "cl" when ClassId is 0, so a client reading
                /// the JSON must treat a missing "cl" as 0.
                /// </summary>
                [JsonProperty("cl", DefaultValueHandling = DefaultValueHandling.Ignore)]
                public int ClassId { get; init; }
                [JsonProperty("n")]
                public string Name { get; init; }
                [JsonProperty("imp")]
                public int Importance { get; init; }
                /// <summary>
                /// The caption and flag arrays are left out of the JSON only when null; an empty
                /// array is still written.
                /// </summary>
                [JsonProperty("capt", NullValueHandling = NullValueHandling.Ignore)]
                public string[] Captions { get; init; }
                [JsonProperty("f1", NullValueHandling = NullValueHandling.Ignore)]
                public string[] Flag1 { get; init; }
                [JsonProperty("f2", NullValueHandling = NullValueHandling.Ignore)]
                public string[] Flag2 { get; init; }
                [JsonProperty("f3", NullValueHandling = NullValueHandling.Ignore)]
                public string[] Flag3 { get; init; }
                [JsonProperty("f4", NullValueHandling = NullValueHandling.Ignore)]
                public string[] Flag4 { get; init; }
            }
            
            public class AnalogDto
            {
                [JsonProperty("cl", DefaultValueHandling = DefaultValueHandling.Ignore)]
                public int ClassId { get; init; }
                [JsonProperty("n")]
                public string Name { get; init; }
                [JsonProperty("u")]
                public string Unit { get; init; }
                [JsonProperty("pr")]
                public int Precision { get; init; }
                /// <summary>
                /// "tr" is omitted when Teleregulation equals the default value of its type.
                /// </summary>
                [JsonProperty("tr", DefaultValueHandling = DefaultValueHandling.Ignore)]
                public TmTeleregulation Teleregulation { get; init; }
            }
        }

        // Prefetch data for tag group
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
            /// Both lists are materialised with ToList so that the update calls below fill the same
            /// tag instances that are mapped afterwards.
            /// </summary>
            public async Task<Response> Handle(Request request, CancellationToken cancellationToken)
            {
                var infr = _userService.GetCurrentUserInfrastructure();
                var tmStatuses = TmTagsParser.ParseTmStatusList(request.Statuses).ToList();
                var tmAnalogs = TmTagsParser.ParseTmAnalogList(request.Analogs).ToList();

                // The four calls start together and run concurrently over the shared lists.
                // Mapping starts only after all of them finish, so the DTOs see loaded properties
                // and state. If any call fails, WhenAll faults and Handle throws instead of
                // returning a partial response.
                await Task.WhenAll(new[] {
                    infr.OikDataApi.UpdateTagsPropertiesAndClassData(tmAnalogs),
                    infr.OikDataApi.UpdateAnalogs(tmAnalogs), // also, preload state of tags
                    infr.OikDataApi.UpdateTagsPropertiesAndClassData(tmStatuses),
                    infr.OikDataApi.UpdateStatuses(tmStatuses) // also, preload state of tags
                });

                return new Response {
                    Statuses = _mapper.Map<List<Response.StatusDto>>(tmStatuses),
                    Analogs = _mapper.Map<List<Response.AnalogDto>>(tmAnalogs)
                };
            }
        }
    }

    public class QueryTmStatusLookup
    {
        public class Request : IRequest<Response>
        {
            [FromQuery(Name = "s2")]
            public int? S2Status { get; init; }
            
            [FromQuery(Name = "f")]
            public TmFlags? Flags { get; init; }
            
            [FromQuery(Name = "cto")]
            public TmTagFilterTimeOption? ChangeTimeOption { get; init; }
            
            /// <summary>
            /// Defaults to 60 when "ctm" is absent. The value travels only together with
            /// ChangeTimeOption, which may itself be null.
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
            [JsonProperty("s")]
            public List<SharedTmStatusDto> Statuses { get; init; }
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

                var filter = TmStatusFilter.Create();
                filter.AddS2Status(request.S2Status);
                
                // "cl" is a comma-separated list of integers. An item int.Parse cannot read, such
                // as the empty item in "3,,5", throws FormatException out of Handle when parsed.
                if (request.ClassIds != null)
                    filter.AddClassIdList(request.ClassIds.Split(',').Select(int.Parse));
                // A missing "f" becomes default(TmFlags), the zero value.
                filter.Flags = request.Flags.GetValueOrDefault();

                // Each time option is passed with its own minute count, so "cto"/"ctm" and
                // "uto"/"utm" act as independent pairs.
                filter.AddChangeTime(request.ChangeTimeOption, request.ChangeTimeMinutes);
                filter.AddUpdateTime(request.UpdateTimeOption, request.UpdateTimeMinutes);
                
                var tmStatuses = await infr.OikDataApi.LookupStatuses(filter);

                return new Response {
                    Statuses = _mapper.Map<List<SharedTmStatusDto>>(tmStatuses)
                };
            }
        }
    }
}
