/*
 * Answers properties and current values for an explicit set of tags. The query strings s and a are
 * comma-separated tag lists, and the validator requires at least one of them to be non-empty.
 * TmTagsParser turns them into TmStatus and TmAnalog objects, and four OikDataApi calls fill those
 * same objects concurrently. AutoMapper then copies the filled objects into the shared DTOs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Belbeno.Oik.Web.Infrastructure.Services;
using FluentValidation;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace Belbeno.Oik.Web.Features.Tm
{
    /// <summary>
    /// Properties and current values of the tags named in the query together, in the order given,
    /// as the saved-list query returns them.
    /// </summary>
    public class QueryTm
    {
        public class Request : IRequest<Response>
        {
            [FromQuery(Name = "s")]
            public string Statuses { get; init; }
            [FromQuery(Name = "a")]
            public string Analogs { get; init; }
        }

        public class RequestValidator : AbstractValidator<Request>
        {
            public RequestValidator()
            {
                // The rule is on the whole request because neither list is required alone. For
                // example, s="0:1:5" with no a passes and yields an empty analog list.
                RuleFor(q => q)
                    .Must(q => !string.IsNullOrEmpty(q.Statuses) || !string.IsNullOrEmpty(q.Analogs))
                    .WithMessage("Требуется задать хотя бы один сигнал или измерение");
            }
        }

        public class Response
        {
            [JsonProperty("s")]
            public List<SharedTmStatusDto> Statuses { get; init; }
            [JsonProperty("a")]
            public List<SharedTmAnalogDto> Analogs { get; init; }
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
                // ToList is needed because the parser is lazy. Without it, each update call and
                // the mapping would re-enumerate and build new objects, so the filled values would
                // be lost. A malformed tag throws here, before any server call.
                var tmStatuses = TmTagsParser.ParseTmStatusList(request.Statuses).ToList();
                var tmAnalogs = TmTagsParser.ParseTmAnalogList(request.Analogs).ToList();

                // All four calls run concurrently, and mapping waits for every one of them. If any
                // call fails, WhenAll throws and no response is built.
                await Task.WhenAll(
                    infr.OikDataApi.UpdateTagsPropertiesAndClassData(tmAnalogs),
                    infr.OikDataApi.UpdateAnalogs(tmAnalogs),
                    infr.OikDataApi.UpdateTagsPropertiesAndClassData(tmStatuses),
                    infr.OikDataApi.UpdateStatuses(tmStatuses));

                return new Response
                {
                    Statuses = _mapper.Map<List<SharedTmStatusDto>>(tmStatuses),
                    Analogs = _mapper.Map<List<SharedTmAnalogDto>>(tmAnalogs)
                };
            }
        }
    }
}
