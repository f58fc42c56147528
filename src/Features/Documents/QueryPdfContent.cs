/*
 * Returns the stored PDF bytes of one document after checking that the current user may read it.
 * One query reads the content together with the document's owner and group, and the left join
 * keeps the document's row even when it has no PDF.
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
  public class QueryPdfContent
  {
    public class Request : IRequest<byte[]>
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

    public class Handler : IRequestHandler<Request, byte[]>
    {
      private readonly UserService _userService;

      public Handler(UserService userService)
      {
        _userService = userService;
      }

      public async Task<byte[]> Handle(Request request, CancellationToken cancellationToken)
      {
        var user = _userService.GetCurrentUserInfo();
        var infr = _userService.GetCurrentUserInfrastructure();
        
        using var sql = infr.CreateOikSqlConnection();
        await sql.OpenAsync(cancellationToken);
        
        const string q = "SELECT content, doc.user_id, doc.group_id " +
                         "FROM oik_doc AS doc " +
                         "  LEFT JOIN oik_doc_pdf AS pdf ON doc.id = pdf.id " +
                         "WHERE doc.id = @Id";
        
        // With no matching row, Dapper returns the default tuple, whose fields are all null, so an
        // unknown id reaches the first NotFoundException.
        var pdf = await sql.DbConnection.QueryFirstOrDefaultAsync<(byte[] Content, int? UserId, int? GroupId)>(q, new
        {
          request.Id
        });

        if (pdf.Content == null)
          throw new NotFoundException();

        // An unreadable document throws the same exception as a missing one, so the caller cannot
        // tell the two cases apart.
        if (!_userService.CanReadDocument(pdf.UserId, pdf.GroupId, user))
          throw new NotFoundException();
        
        return pdf.Content;
      }
    }
  }
}
