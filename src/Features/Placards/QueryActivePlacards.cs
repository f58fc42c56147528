/*
 * Returns every active placard, newest first, with its type name and the scheme document it sits
 * on. The handler opens a SQL connection from the current user's infrastructure and runs one query
 * joining active placards to placard types and scheme documents. Dapper then fills Dto objects
 * through their public setters, and the JsonProperty names give the short keys clients receive.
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

namespace Belbeno.Oik.Web.Features.Placards
{
    public class QueryActivePlacards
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
                [JsonProperty("id")]
                public Guid Id { get; set; }

                [JsonProperty("typId")] 
                public int TypeId { get; set; }

                [JsonProperty("typN")]
                public string TypeName { get; set; }
                
                [JsonProperty("t")]
                public DateTime CreatedTime { get; set; }

                [JsonProperty("u")]
                public string Operator { get; set; }

                [JsonProperty("idx")]
                public int? Index { get; set; }

                [JsonProperty("comm")]
                public string Comment { get; set; }
                
                /// <summary>
                /// Filled through LEFT JOINs, so a placard whose scheme has no document row gets
                /// NULL here; nullable so that it is not shown as an all-zero id.
                /// </summary>
                [JsonProperty("schId")]
                public Guid? LocationSchemeId { get; set; }
                
                [JsonProperty("schN")]
                public string LocationScheme { get; set; }

                [JsonProperty("objId")]
                public int TobObject { get; set; }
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
                // The using declaration disposes the connection when Handle returns. By then
                // Dapper's buffered query has already read every row.
                using var sql = infrastructure.CreateOikSqlConnection();
                await sql.OpenAsync(cancellationToken);

                // The LEFT JOINs keep placards whose type or scheme has no match; TypeName,
                // LocationSchemeId and LocationScheme then come back null instead of the row being
                // dropped. If oik_doc_scheme holds several rows for one tob_scheme, that placard
                // appears once per matching row.
                const string sqlText =
                    @"SELECT pl.id, pl.type_id, pl.created_time, pl.operator, pl.index, pl.comment, pl.tob_object,
                                     t.name AS type_name,
                                     doc.id AS location_scheme_id, doc.name AS location_scheme
                              FROM oik_placards_active AS pl
                                LEFT JOIN oik_placards_types AS t ON t.id = pl.type_id
                                LEFT JOIN oik_doc_scheme AS sch ON sch.scheme_id = pl.tob_scheme
                                LEFT JOIN oik_doc AS doc ON doc.id = sch.id
                              ORDER BY pl.created_time DESC";

                var response = await sql.DbConnection.QueryAsync<Response.Dto>(sqlText);

                // ToList copies Dapper's result into the List the Response exposes. An empty table
                // gives an empty list, not null.
                return new Response
                {
                    Placards = response.ToList()
                };
            }
        }
    }
}
