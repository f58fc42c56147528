/*
 * Serves instantaneous readings from the impulse archive for a set of analog tags over a time
 * window. The request carries a tag string and two optional times, and the validator requires all
 * three plus an end that comes after the start. The handler takes the current user's
 * infrastructure, parses the tag string, asks the data API for instant archive values and maps the
 * records to Dto objects with AutoMapper, using the map registered in ImpulseArchiveMapProfile.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using FluentValidation;
using Belbeno.Oik.Tm.Interfaces;
using Belbeno.Oik.Web.Infrastructure.Services;
using MediatR;
using Newtonsoft.Json;

namespace Belbeno.Oik.Web.Features.ImpulseArchive
{
    public class QueryInstant
    {
        public class Request : IRequest<Response>
        {
            /// <summary>
            /// Список тегов аналогов опроса ИКСУ ретро-анных.
            /// </summary>
            public string Analog { get; init; }
            
            /// <summary>
            /// Время начала.
            /// </summary>
            public DateTime? StartTime { get; init; }
            
            /// <summary>
            /// Время окончания.
            /// </summary>
            public DateTime? EndTime { get; init; }
        }

        public class RequestValidator : AbstractValidator<Request>
        {
            public RequestValidator()
            {
                RuleFor(x => x.Analog)
                    .NotNull().NotEmpty();
                
                RuleFor(x => x.StartTime)
                    .NotNull();
                
                // GreaterThan is strict, so a window whose start and end times are equal is
                // rejected.
                RuleFor(x => x.EndTime)
                    .NotNull()
                    .GreaterThan(x => x.StartTime);
            }
        }

        public class Response
        {
            public List<Dto> Retro { get; init; }
            
            /// <summary>
            /// Serialized with short JSON keys. DefaultValueHandling.Ignore drops isU whenever
            /// IsUnreliable is false, so a missing isU stands for false.
            /// </summary>
            public class Dto
            {
                /// <summary>
                /// Накопленное значение.
                /// </summary>
                [JsonProperty("v") ]
                public float Value { get; init;}
                
                /// <summary>
                /// Дата и время накопленного значения.
                /// </summary>
                [JsonProperty("t")]
                public DateTime? Time { get; init; }
                
                /// <summary>
                /// Флаг недостоверности данных.
                /// </summary>
                [JsonProperty("isU", DefaultValueHandling = DefaultValueHandling.Ignore)]
                public bool IsUnreliable { get; init; }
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
                var infrastructure = _userService.GetCurrentUserInfrastructure();

                // The ! operators and .Value assume the validator has already rejected null times.
                // If Handle ran with a null StartTime or EndTime, .Value would throw
                // InvalidOperationException.
                var responseRetro = await infrastructure.OikDataApi.GetImpulseArchiveInstant(
                    TmTagsParser.ParseTmAnalog(request.Analog),
                    new TmAnalogRetroFilter(request.StartTime!.Value, request.EndTime!.Value));

                // Relies on the Dto map registered in ImpulseArchiveMapProfile; without it this
                // Map call fails at run time.
                return new Response
                {
                    Retro = _mapper.Map<List<Response.Dto>>(responseRetro)
                };
            }
        }
    }
}
