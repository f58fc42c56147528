/*
 * Lists the active placards placed on one scheme document. The handler first checks read
 * permission on the document row and returns an empty list if the check fails. It then joins the
 * document's scheme to the active placards and their types.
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
using NSwag.Annotations;

namespace Belbeno.Oik.Web.Features.Documents
{
  public class QuerySchemePlacards
  {
    public class Request : IRequest<Response>
    {
      public Guid Id { get; init; }
    }

    public class RequestValidator : AbstractValidator<Request>
    {
      public RequestValidator()
      {
        RuleFor(q => q.Id)
          .NotNull()
          .NotEmpty();
      }
    }

    public class Response
    {
      [JsonProperty("pl")]
      public List<Dto> Placards { get; init; }

      public class Dto
      {
        [JsonProperty("id")] public Guid Id { get; set; }

        [JsonProperty("typId")] public int TypeId { get; set; }
        [JsonProperty("typN")] public string TypeName { get; set; }
        [JsonProperty("t")] public DateTime CreatedTime { get; set; }

        [JsonProperty("u")] public string Operator { get; set; }
        [JsonProperty("idx")] public int? Index { get; set; }
        [JsonProperty("comm")] public string Comment { get; set; }

        [JsonProperty("objId")] public int TobObject { get; set; }
        [JsonProperty("pos")] public TmPlacardPosition Position { get; set; }
        [JsonProperty("sc")] public float Scale { get; set; }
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
        var user = _userService.GetCurrentUserInfo();
        var infr = _userService.GetCurrentUserInfrastructure();

        using var sql = infr.CreateOikSqlConnection();
        await sql.OpenAsync(cancellationToken);

        const string docQuery = "SELECT user_id, group_id FROM oik_doc WHERE id = @DocId";

        // An unknown id gives a tuple with a null owner and group, so the outcome rests on how
        // CanReadDocument treats nulls.
        var doc = await sql.DbConnection.QueryFirstOrDefaultAsync<(int? UserId, int? GroupId)>(docQuery, new
        {
          DocId = request.Id
        });

        // A forbidden document produces an empty list rather than an error, so the response looks
        // the same as for a scheme without placards.
        if (!_userService.CanReadDocument(doc.UserId, doc.GroupId, user))
        {
          return new Response
          {
            Placards = new List<Response.Dto>()
          };
        }

        // Both joins are INNER joins, so a placard whose type_id has no row in the types table is
        // dropped. Sorting is by type priority and then by creation time, both ascending. For
        // example, two placards of equal priority created at 10:00 and 09:00 come out with the
        // 09:00 one first.
        const string q =
          "SELECT pl.id, pl.type_id, pl.created_time, pl.operator, pl.index, pl.comment, " +
          "       pl.tob_scheme, pl.tob_object, pl.scale, pl.position," +
          "       t.name AS type_name " +
          "FROM oik_doc_scheme AS sch " +
          "  INNER JOIN oik_placards_active AS pl ON sch.scheme_id = pl.tob_scheme " +
          "  INNER JOIN oik_placards_types AS t ON t.id = pl.type_id " +
          "WHERE sch.id = @DocId " +
          "ORDER BY t.priority, pl.created_time";

        // The placards query reuses the connection already opened for the permission check.
        var placards = await sql.DbConnection.QueryAsync<Response.Dto>(q, new
        {
          DocId = request.Id
        });

        return new Response
        {
          Placards = placards.ToList()
        };
      }
    }
  }
}
