/*
 * Fetches one planned chart by its Guid id: its object name, plan and fact TMA numbers, plan step,
 * and upper and lower fault margins. The handler queries oik_plan_charts on a connection from the
 * current user's infrastructure, and Dapper maps the row straight onto Response through its init
 * setters. When no row has that id, the handler throws NotFoundException instead of returning
 * null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using FluentValidation;
using Belbeno.Oik.Web.Infrastructure.Models;
using Belbeno.Oik.Web.Infrastructure.Services;
using MediatR;
using Newtonsoft.Json;

namespace Belbeno.Oik.Web.Features.PlannedCharts
{
    public class QueryPlannedChart
    {
        public class Request : IRequest<Response>
        {
            public Guid Id { get; init; }
        }

        public class RequestValidator : AbstractValidator<Request>
        {
            public RequestValidator()
            {
                RuleFor(x => x.Id).NotNull().NotEmpty();
            }
        }

        public class Response
        {
            [JsonProperty("n")]
            public string Name { get; init; }
            
            [JsonProperty("p")]
            public int PlanTma { get; init; }
            
            [JsonProperty("f")]
            public int FactTma { get; init; }
            
            [JsonProperty("stp")]
            public float PlanStep { get; init; }

            [JsonProperty("fmu")]
            public float FaultMarginUpper { get; init; }

            [JsonProperty("fml")]
            public float FaultMarginLower { get; init; }
        }

        public class Handler : IRequestHandler<Request, Response>
        {
            private readonly UserService _userService;

            public Handler(UserService userService)
            {
                _userService = userService;
            }

            public async Task<Response> Handle(Request request, CancellationToken cancellationToken)
            {
                var infrastructure = _userService.GetCurrentUserInfrastructure();
                using var sql = infrastructure.CreateOikSqlConnection();
                await sql.OpenAsync(cancellationToken);

                // object_name is aliased to name so that it binds to Name. The other snake_case
                // columns have no alias, so binding them to PlanTma and the rest depends on how
                // Dapper matches underscore names.
                const string sqlText =
                    "SELECT pc.object_name AS name, pc.plan_tma, pc.fact_tma, pc.plan_step, pc.fault_margin_upper, pc.fault_margin_lower FROM oik_plan_charts AS pc WHERE pc.id = @Id";

                var response = await sql.DbConnection.QueryFirstOrDefaultAsync<Response>(sqlText,
                    new
                    {
                        request.Id,
                    });

                // QueryFirstOrDefaultAsync gives null when no row matches. If several rows share
                // the id, only the first is returned.
                return response ?? throw new NotFoundException();
            }
        }
    }
}
