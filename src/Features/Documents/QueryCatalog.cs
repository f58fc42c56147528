/*
 * Lists the documents the current user may read, giving each one's id, type, name and sorted tags,
 * ordered by name. The handler gets the user and their infrastructure from UserService and opens
 * that infrastructure's SQL connection. The WHERE clause then applies the read rules, using flags
 * that UserService computes for the user. Rows are loaded as Document and mapped to the DTO by
 * AutoMapper through DocumentsMapProfile, and the connection is disposed when Handle returns.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Dapper;
using MediatR;
using Newtonsoft.Json;
using Belbeno.Oik.Web.Infrastructure.Models;
using Belbeno.Oik.Web.Infrastructure.Services;

namespace Belbeno.Oik.Web.Features.Documents
{
    public class QueryCatalog
    {
        public class Request : IRequest<Response>
        { }

        public class Response
        {
            [JsonProperty("d")]
            public List<Dto> Documents { get; init; }

            public class Dto
            {
                [JsonProperty("id")]
                public System.Guid Id { get; set; }
                
                [JsonProperty("typ")]
                public DocumentType DocType { get; set; }

                [JsonProperty("n")]
                public string Name { get; set; }

                [JsonProperty("t")]
                public string[] Tags { get; set; }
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
                var user = _userService.GetCurrentUserInfo();
                var infr = _userService.GetCurrentUserInfrastructure();
                using var sql = infr.CreateOikSqlConnection();
                await sql.OpenAsync(cancellationToken);

                // Tags are gathered per document in sorted order, and a document with no tags gets
                // NULL from the LEFT JOIN. A row passes if any branch holds, so a user with every
                // flag false still sees their own documents. If GroupId is null, group_id = NULL
                // is never true in SQL and the group branch matches nothing.
                const string sqlQuery = 
                    @"SELECT id, doc_type, name, user_id, group_id, t.tags
                            FROM oik_doc
                              LEFT JOIN (
                                  SELECT doc_id, array_agg(tag ORDER BY tag) AS tags
                                  FROM oik_doc_tags
                                  GROUP BY (doc_id)
                              ) t ON id = t.doc_id
                            WHERE (@CanReadAll) OR 
                                  (@CanReadCollective AND user_id IS NULL AND group_id IS NULL) OR
                                  (@CanReadGroup AND group_id = @GroupId) OR
                                  (user_id = @UserId)
                            ORDER BY name";
                var queryParams = new
                {
                    UserId = user.Id,
                    GroupId = user.GroupId,
                    CanReadAll = _userService.CanReadAllDocuments(user),
                    CanReadCollective = _userService.CanReadCollectiveDocuments(user),
                    CanReadGroup = _userService.CanReadGroupDocuments(user)
                };
                // user_id and group_id are read only for filtering. The DTO has no such members,
                // so they are not sent to the client.
                var qResponse = await sql.DbConnection.QueryAsync<Document>(sqlQuery, queryParams);

                var response = new Response
                {
                    Documents = _mapper.Map<List<Response.Dto>>(qResponse)
                };
                return response;
            }
        }
    }
}
