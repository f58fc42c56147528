/*
 * Lists every placard type ordered by id, with its name, action and raw icon bytes. The handler
 * runs one query over oik_placards_types on a connection from the current user's infrastructure,
 * and Dapper fills one Dto per row by matching column names.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Belbeno.Oik.Tm.Interfaces;
using Belbeno.Oik.Web.Infrastructure.Services;
using MediatR;
using Newtonsoft.Json;

namespace Belbeno.Oik.Web.Features.Placards
{
    public class QueryPlacardTypes
    {
        public class Request : IRequest<Response>
        {
            
        }

        public class Response
        {
            [JsonProperty("pl")]
            public List<Dto> Placards { get; init; }

            public class Dto
            {
                public int Id { get; set; }

                public string Name { get; set; }

                /// <summary>
                /// Dapper converts the stored action value into TmPlacardAction when it fills the
                /// row.
                /// </summary>
                public TmPlacardAction Action { get; set; }

                /// <summary>
                /// Newtonsoft.Json writes a byte array as a Base64 string, so each icon reaches the
                /// client Base64-encoded. Unlike the other DTOs, these properties carry no
                /// JsonProperty, so their keys follow the serializer's naming settings.
                /// </summary>
                public byte[] Icon { get; set; }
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

                const string sqlText =
                    @"SELECT id, name, action, icon
                              FROM oik_placards_types
                              ORDER BY id";

                var response = await sql.DbConnection.QueryAsync<Response.Dto>(sqlText);

                return new Response()
                {
                    Placards = response.ToList()
                };
            }
        }
    }
}
