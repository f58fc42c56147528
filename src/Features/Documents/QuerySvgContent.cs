/*
 * Returns the stored SVG of one document as text after checking that the current user may read it.
 * The SVG bytes are read together with the document's owner and group through a left join, then
 * decoded.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using FluentValidation;
using Belbeno.Oik.Web.Infrastructure.Models;
using Belbeno.Oik.Web.Infrastructure.Services;
using MediatR;

namespace Belbeno.Oik.Web.Features.Documents
{
  public class QuerySvgContent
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
        
        const string q = "SELECT content, doc.user_id, doc.group_id " +
                         "FROM oik_doc AS doc " +
                         "  LEFT JOIN oik_doc_svg AS svg ON doc.id = svg.id " +
                         "WHERE doc.id = @Id";
        
        // No row yields the default tuple with null content, which throws a NotFoundException,
        // just as a document without an SVG does.
        var svg = await sql.DbConnection.QueryFirstOrDefaultAsync<(byte[] Content, int? UserId, int? GroupId)>(q, new
        {
          request.Id
        });

        if (svg.Content == null)
          throw new NotFoundException();

        // Forbidden documents throw the same exception, so whether the document exists is not
        // revealed.
        if (!_userService.CanReadDocument(svg.UserId, svg.GroupId, user))
          throw new NotFoundException();
        
        // Decoding assumes UTF-8; invalid byte sequences become the U+FFFD replacement character
        // instead of causing a failure.
        return Encoding.UTF8.GetString(svg.Content);
      }
    }
  }
}
