/*
 * Lists every planned chart as an id and name pair; that id is the key QueryPlannedChart takes.
 * The handler runs one unfiltered query on a connection from the current user's infrastructure,
 * and Dapper fills one Dto per row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Belbeno.Oik.Web.Infrastructure.Services;
using MediatR;
using Newtonsoft.Json;

namespace Belbeno.Oik.Web.Features.PlannedCharts
{
    public class QueryPlannedChartsList
    {
        public class Request : IRequest<Response>
        {
            
        }

        public class Response
        {
            [JsonProperty("pc")]
            public List<Dto> PlannedCharts { get; init; }

            public class Dto
            {
                [JsonProperty("id")]
                public Guid Id { get; set; }
                
                [JsonProperty("n")]
                public string Name { get; set; }
            }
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

                // With no ORDER BY, the charts come back in whatever order the database returns,
                // which may differ between calls. object_name is aliased to name so that it binds
                // to Name.
                const string sqlText =
                    "SELECT pc.id, pc.object_name AS name FROM oik_plan_charts AS pc";

                var response = await sql.DbConnection.QueryAsync<Response.Dto>(sqlText);

                // An empty table gives an empty list, not null.
                return new Response
                {
                    PlannedCharts = response.ToList()
                };
            }
        }
    }
}
