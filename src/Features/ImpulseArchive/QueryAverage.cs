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
    /// <summary>
    /// Averaged pulse-meter archive for a period given by the client.
    /// </summary>
    public class QueryAverage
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
            
            /// <summary>
            /// Интервал усреднения для архивных данных, выраженный в секундах. <0..2419200>.
            /// Поддерживаемые интервалы:
            /// 1 имп.каналов: 60, 3600, | сек. = мин., час | шаг при графическом отображении за период = 60, час
            /// 2 имп.канала: 60, 3600 | сек., мин., час | шаг при графическом отображении за период = 60, час
            /// 4 имп.канала: 60, 3600, 86400, 2419200 | мин., час, сутки, месяц | шаг при графическом отображении за период = 60 (для периода = сутки) , час (для периода > 1 сут)
            /// </summary>
            public int Step { get; init; }
        }

        public class RequestValidator : AbstractValidator<Request>
        {
            public RequestValidator()
            {
                RuleFor(x => x.Analog)
                    .NotNull().NotEmpty();
                
                RuleFor(x => x.StartTime)
                    .NotNull();

                // GreaterThan makes the period non-empty; equal start and end are rejected.
                RuleFor(x => x.EndTime)
                    .NotNull()
                    .GreaterThan(x => x.StartTime);

                // Step is checked only for range; 0 passes, and whether a given step is supported
                // depends on the channel type listed above.
                RuleFor(x => x.Step)
                    .InclusiveBetween(0, 2419200);
            }
        }

        public class Response
        {
            public List<AverageRetroDto> Retro { get; init; }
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

                // The null-forgiving Value calls rely on the validator having already rejected
                // null times.
                var responseRetro = await infrastructure.OikDataApi.GetImpulseArchiveAverage(
                    TmTagsParser.ParseTmAnalog(request.Analog),
                    new TmAnalogRetroFilter(
                        request.StartTime!.Value,
                        request.EndTime!.Value,
                        step: request.Step
                    ));

                return new Response
                {
                    Retro = _mapper.Map<List<AverageRetroDto>>(responseRetro),
                };
            }
        }
    }
}
