/*
 * Returns one document's type, name, owner and group by id, after checking that the current user
 * may read it. The handler loads the row over the user's infrastructure connection. It then
 * applies the not-found check and the read check in that order, and returns the row itself as the
 * response.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using FluentValidation;
using MediatR;
using Newtonsoft.Json;
using Belbeno.Oik.Web.Infrastructure.Models;
using Belbeno.Oik.Web.Infrastructure.Services;

namespace Belbeno.Oik.Web.Features.Documents
{
    public class QueryDocument
    {
        public class Request : IRequest<Response>
        {
            public System.Guid Id { get; init; }
        }

        public class RequestValidator : AbstractValidator<Request>
        {
            public RequestValidator()
            {
                // Guid is a value type, so NotNull always passes and NotEmpty is the rule that
                // rejects Guid.Empty.
                RuleFor(q => q.Id).NotNull().NotEmpty();
            }
        }

        public class Response
        {
            [JsonProperty("typ")]
            public DocumentType DocType { get; init; }

            [JsonProperty("n")]
            public string Name { get; init; }
            
            /// <summary>
            /// Unlike the catalog, the owner and group ids here are serialized to the client.
            /// </summary>
            [JsonProperty("userId")]
            public int? UserId { get; init; }
            
            [JsonProperty("groupId")]
            public int? GroupId { get; init; }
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
                var infr = _userService.GetCurrentUserInfrastructure();
                using var sql = infr.CreateOikSqlConnection();
                await sql.OpenAsync(cancellationToken);

                const string sqlQuery =
                    @"SELECT doc_type, name, user_id, group_id
                              FROM oik_doc AS doc
                              WHERE doc.id = @Id";
                var queryParams = new { Id = request.Id };
                var qResponse = await sql.DbConnection.QueryFirstOrDefaultAsync<Response>(sqlQuery, queryParams);

                // Existence is checked before permission, so an unknown id raises
                // NotFoundException whatever the user's rights. CanReadDocument is only reached
                // with the ids from an existing row.
                if (qResponse == null)
                    throw new NotFoundException();
                if(!_userService.CanReadDocument(qResponse.UserId, qResponse.GroupId))
                    throw new ForbiddenException();

                return qResponse;
            }
        }
    }
}
