/*
 * Finds the scheme documents in which a given TM status is bound as a source. The handler parses
 * the status text and opens a connection to the current user's infrastructure database. It then
 * selects the distinct documents reachable from matching bindings and drops, in memory, each
 * document the current user may not read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using FluentValidation;
using Belbeno.Oik.Tm.Interfaces;
using Belbeno.Oik.Web.Infrastructure.Services;
using MediatR;
using Newtonsoft.Json;

namespace Belbeno.Oik.Web.Features.Documents
{
  public class QueryFindSchemesByTmStatus
  {
    public class Request : IRequest<Response>
    {
      public string Status { get; init; }
    }

    public class RequestValidator : AbstractValidator<Request>
    {
      public RequestValidator()
      {
        RuleFor(q => q.Status)
          .NotNull()
          .NotEmpty();
      }
    }

    public class Response
    {
      [JsonProperty("sch")] public List<Dto> Schemes { get; init; }

      public class Dto
      {
        /// <summary>
        /// Nullable: a binding whose scheme has no document row gets NULL through the LEFT JOINs.
        /// </summary>
        [JsonProperty("id")] public Guid? Id { get; set; }
        [JsonProperty("n")] public string Name { get; set; }
        /// <summary>
        /// Owner and group are read from the query only for the permission filter and are never
        /// serialized.
        /// </summary>
        [JsonIgnore] public int? UserId { get; set; }
        [JsonIgnore] public int? GroupId { get; set; }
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
        var tmStatus = TmTagsParser.ParseTmStatus(request.Status);

        var user = _userService.GetCurrentUserInfo();
        var infr = _userService.GetCurrentUserInfrastructure();

        using var sql = infr.CreateOikSqlConnection();
        await sql.OpenAsync(cancellationToken);

        // DISTINCT collapses several matching bindings on one scheme into a single document row.
        // Because both joins are LEFT JOINs, bindings whose scheme has no document yield a row
        // with a null id and name.
        const string q = "SELECT DISTINCT doc.id, doc.name, doc.user_id, doc.group_id " +
                         "FROM oik_sch_bindings AS b " +
                         "  LEFT JOIN oik_doc_scheme AS sch ON scheme_id = tob_scheme " +
                         "  LEFT JOIN oik_doc AS doc ON doc.id = sch.id " +
                         "WHERE b.tma = @Tma AND b.binding_type = @BindingType " +
                         "ORDER BY doc.name";

        var schemes = await sql.DbConnection.QueryAsync<Response.Dto>(q, new
        {
          Tma = tmStatus.TmAddr.ToSqlTma(),
          BindingType = TobBindingType.Source
        });

        // Filtering runs after the query, so documents the user cannot read are left out of the
        // list rather than failing the request.
        return new Response
        {
          Schemes = schemes.Where(sch => _userService.CanReadDocument(sch.UserId, sch.GroupId, user))
            .ToList()
        };
      }
    }
  }
}
