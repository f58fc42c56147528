/*
 * Finds the scheme documents that are bound to a given analog and visible to the current user.
 * TmTagsParser parses the analog text, and its address is converted to the SQL form. Bindings of
 * the analog type that match it are joined to schemes and their documents. Read rights are then
 * checked in memory for each row with CanReadDocument, using the user read once at the start, and
 * the rows that pass become the response, still ordered by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using FluentValidation;
using MediatR;
using Newtonsoft.Json;
using Belbeno.Oik.Tm.Interfaces;
using Belbeno.Oik.Web.Infrastructure.Services;

namespace Belbeno.Oik.Web.Features.Documents
{
    public class QueryFindSchemesByTmAnalog
    {
        public class Request : IRequest<Response>
        {
            public string Analog { get; init; }
        }

        public class RequestValidator : AbstractValidator<Request>
        {
            public RequestValidator()
            {
                RuleFor(q => q.Analog).NotNull().NotEmpty();
            }
        }

        public class Response
        {
            [JsonProperty("sch")]
            public List<Dto> Schemes { get; init; }

            public class Dto
            {
                /// <summary>
                /// Nullable: a binding whose scheme has no document row gets NULL through the LEFT JOINs.
                /// </summary>
                [JsonProperty("id")]
                public Guid? Id { get; set; }
                
                [JsonProperty("n")]
                public string Name { get; set; }
                
                /// <summary>
                /// Owner and group are kept only for the in-memory read check and are not
                /// serialized.
                /// </summary>
                [JsonIgnore]
                public int? UserId { get; set; }
                
                [JsonIgnore]
                public int? GroupId { get; set; }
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
                // Parsing happens before any connection is opened, so any exception it raises
                // comes before the database is touched.
                var tmAnalog = TmTagsParser.ParseTmAnalog(request.Analog);

                var user = _userService.GetCurrentUserInfo();
                var infr = _userService.GetCurrentUserInfrastructure();
                using var sql = infr.CreateOikSqlConnection();
                await sql.OpenAsync(cancellationToken);

                // DISTINCT collapses repeated bindings of one scheme to the same analog into a
                // single row. Filtering on binding_type keeps bindings of other kinds at the same
                // tma from matching.
                const string sqlQuery =
                    @"SELECT DISTINCT doc.id, doc.name, doc.user_id, doc.group_id
                              FROM oik_sch_bindings AS b
                                LEFT JOIN oik_doc_scheme AS sch ON scheme_id = tob_scheme
                                LEFT JOIN oik_doc AS doc ON doc.id = sch.id
                              WHERE b.tma = @Tma AND b.binding_type = @BindingType
                              ORDER BY doc.name";
                var queryParams = new
                {
                    Tma = tmAnalog.TmAddr.ToSqlTma(),
                    BindingType = TobBindingType.Analog
                };
                var qResponse = await sql.DbConnection.QueryAsync<Response.Dto>(sqlQuery, queryParams);

                var response = new Response
                {
                    Schemes = qResponse.Where(sch => _userService.CanReadDocument(sch.UserId, sch.GroupId, user)).ToList()
                };
                return response;
            }
        }
    }
}
