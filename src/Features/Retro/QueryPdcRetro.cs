/*
 * Returns the archived values of one analog tag for a fixed calendar window named by the caller,
 * instead of explicit start and end times. The validator checks the tag text and the step. The
 * handler turns the chosen interval into start and end times on the server's local clock, parses
 * the tag string, reads the archive through the current user's data API and maps the entries to
 * AnalogRetroDto.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AutoMapper;
using FluentValidation;
using Belbeno.Oik.Tm.Interfaces;
using Belbeno.Oik.Web.Infrastructure.Services;
using MediatR;
using Newtonsoft.Json;


namespace Belbeno.Oik.Web.Features.Retro
{
    public class QueryPdcRetro
    {
        public class Request : IRequest<Response>
        {
            public string? Analog { get; init; }
            public int Step { get; init; }
            /// <summary>
            /// When the caller omits this value it stays at the enum default TwoDays, because that
            /// member has value 0.
            /// </summary>
            public Interval TimeInterval { get; init; }
            
            public enum Interval
            {
                TwoDays,
                Today,
                Tomorrow
            }
        }
        
        public class RequestValidator : AbstractValidator<Request>
        {
            public RequestValidator()
            {
                RuleFor(q => q.Analog).NotNull().NotEmpty();
                // The step is accepted from 0 to 2419200 inclusive; any value outside that range
                // fails validation.
                RuleFor(q => q.Step).InclusiveBetween(0, 2419200);
            }
        }                

        public class Response

        {
            public List<AnalogRetroDto> Retro { get; init; } = default!;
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

            public async Task<Response> Handle(Request request, System.Threading.CancellationToken cancellationToken)
            {
                var belbeno = _userService.GetCurrentUserInfrastructure();
                DateTime start;
                DateTime end;
                switch (request.TimeInterval)
                {
                    case Request.Interval.Today:
                        start = DateTime.Today;
                        // The end is one tick before the next midnight, so the window covers the
                        // whole day, for example from 00:00:00 to 23:59:59.9999999.
                        end = start.Date.AddDays(1).AddTicks(-1);
                        break;

                    case Request.Interval.Tomorrow:
                        start = DateTime.Today.AddDays(1);
                        end = start.Date.AddDays(1).AddTicks(-1);
                        break;

                    // This branch handles TwoDays and any undefined numeric enum value, giving a
                    // window from today's midnight to the last tick of tomorrow.
                    default:
                        start = DateTime.Today;
                        end = start.Date.AddDays(2).AddTicks(-1);
                        break;
                }

                // The null-forgiving operator assumes the validator's rule that Analog is neither
                // null nor empty has already been applied.
                var retroValues = await belbeno.OikDataApi.GetAnalogRetro(
                    TmTagsParser.ParseTmAnalog(request.Analog!), 
                    new TmAnalogRetroFilter(start, end, request.Step));
                return new Response {Retro = _mapper.Map<List<AnalogRetroDto>>(retroValues)};
            }
        }        
    }    
}
