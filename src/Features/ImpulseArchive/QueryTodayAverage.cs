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
    /// Averaged archive for the current day, with the period fixed by the server clock.
    /// </summary>
    public class QueryTodayAverage
    {
        public class Request : IRequest<Response>
        {
            /// <summary>
            /// Список тегов аналогов опроса ИКСУ ретро-анных.
            /// </summary>
            public string Analog { get; init; }
            
            /// <summary>
            /// Интервал усреднения для архивных данных, выраженный в секундах. <0..2419200>, По умолчанию = 60.
            /// Поддерживаемые интервалы:
            /// 1 имп.каналов: 60, 3600, | сек. = мин., час | шаг при графическом отображении за период = 60, час
            /// 2 имп.канала: 60, 3600 | сек., мин., час | шаг при графическом отображении за период = 60, час
            /// 4 имп.канала: 60, 3600, 86400, 2419200 | мин., час, сутки, месяц | шаг при графическом отображении за период = 60 (для периода = сутки) , час (для периода > 1 сут)
            /// </summary>
            public int Step { get; init; } = 60;
        }

        public class RequestValidator : AbstractValidator<Request>
        {
            public RequestValidator()
            {
                RuleFor(x => x.Analog)
                    .NotNull().NotEmpty();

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

                // Today and Now use server local time, so "today" follows the server's time zone,
                // not the client's.
                var responseRetro = await infrastructure.OikDataApi.GetImpulseArchiveAverage(
                    TmTagsParser.ParseTmAnalog(request.Analog),
                    new TmAnalogRetroFilter(
                        DateTime.Today,
                        DateTime.Now,
                        step: request.Step
                    ));

                return new Response
                {
                    Retro = _mapper.Map<List<AverageRetroDto>>(responseRetro)
                };
            }
        }
    }
}
