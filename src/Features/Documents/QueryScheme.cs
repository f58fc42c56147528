/*
 * Returns the JSON text of one scheme document after checking that the current user may read it.
 * The document row is left-joined to its scheme row, so the owner and group come back even when
 * the scheme content is absent.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using FluentValidation;
using Belbeno.Oik.Web.Infrastructure.Models;
using Belbeno.Oik.Web.Infrastructure.Services;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using NSwag.Annotations;

namespace Belbeno.Oik.Web.Features.Documents
{
  public class QueryScheme
  {
    public class Request : IRequest<string>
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

    public class Handler : IRequestHandler<Request, string>
    {
      private readonly UserService _userService;

      public Handler(UserService userService)
      {
        _userService = userService;
      }

      public async Task<string> Handle(Request request, CancellationToken cancellationToken)
      {
        var user = _userService.GetCurrentUserInfo();
        var infr = _userService.GetCurrentUserInfrastructure();

        using var sql = infr.CreateOikSqlConnection();
        await sql.OpenAsync(cancellationToken);

        const string q = "SELECT content_json, doc.user_id, doc.group_id " +
                         "FROM oik_doc AS doc " +
                         "  LEFT JOIN oik_doc_scheme AS sch ON doc.id = sch.id " +
                         "WHERE doc.id = @Id";

        // No matching row gives the default tuple with all fields null, which the emptiness check
        // below turns into a NotFoundException.
        var scheme = await sql.DbConnection
          .QueryFirstOrDefaultAsync<(string Content, int? UserId, int? GroupId)>(q, new { request.Id });

        // An empty string also counts as missing content, and an unreadable document throws the
        // same exception, which hides whether it exists.
        if (string.IsNullOrEmpty(scheme.Content))
          throw new NotFoundException();

        if (!_userService.CanReadDocument(scheme.UserId, scheme.GroupId, user))
          throw new NotFoundException();

        return scheme.Content;
      }
    }
  }
}
