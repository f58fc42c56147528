/*
 * Lists the TM bindings of one scheme document. The handler first reads the document's owner and
 * group. If the current user may not read the document, it answers with an empty list instead of
 * an error. Otherwise a second query on the same open connection loads every binding of the
 * document's scheme.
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
  public class QuerySchemeBindings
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
      [JsonProperty("b")] public List<Dto> Bindings { get; init; }

      public class Dto
      {
        [JsonProperty("bt")] public TobBindingType BindingType { get; init; }

        /// <summary>
        /// Scheme, type and object numbers come straight from the binding row's tob columns.
        /// </summary>
        [JsonProperty("sch")] public int TobScheme { get; init; }
        [JsonProperty("typ")] public int TobType { get; init; }
        [JsonProperty("obj")] public int TobObject { get; init; }

        /// <summary>
        /// Tma, TmaType, Name and Value are nullable, and when one is null its key is left out of
        /// the JSON entirely.
        /// </summary>
        [JsonProperty("tma", NullValueHandling = NullValueHandling.Ignore)]
        public int? Tma { get; init; }

        [JsonProperty("tmt", NullValueHandling = NullValueHandling.Ignore)]
        public int? TmaType { get; init; }

        [JsonProperty("n", NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; init; }

        [JsonProperty("v", NullValueHandling = NullValueHandling.Ignore)]
        public string Value { get; init; }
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

        // An unknown id returns the default tuple with a null owner and group, so whether it
        // yields an empty list depends on how CanReadDocument treats nulls.
        var doc = await sql.DbConnection.QueryFirstOrDefaultAsync<(int? UserId, int? GroupId)>(docQuery, new
        {
          DocId = request.Id
        });

        if (!_userService.CanReadDocument(doc.UserId, doc.GroupId, user))
        {
          return new Response
          {
            Bindings = new List<Response.Dto>()
          };
        }

        // The INNER JOIN returns nothing for a document with no scheme row or no bindings, which
        // gives an empty list. Rows are ordered only by binding type, so bindings of one type come
        // together, but their order within that type is not fixed.
        const string q = "SELECT binding_type, tob_scheme, tob_type, tob_object, tma, tma_type, name, value " +
                         "FROM oik_doc_scheme " +
                         "  INNER JOIN oik_sch_bindings ON oik_doc_scheme.scheme_id = tob_scheme " +
                         "WHERE oik_doc_scheme.id = @DocId " +
                         "ORDER BY binding_type";


        var bindings =
          await sql.DbConnection.QueryAsync<Response.Dto>(q, new
          {
            DocId = request.Id
          });

        return new Response
        {
          Bindings = bindings.ToList()
        };
      }
    }
  }
}
