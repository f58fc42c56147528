/*
 * Looks up one placard type by its integer id and returns its stored icon as a UTF-8 string, which
 * the controller sends as SVG. Dapper reads the icon column as a byte array. When no row matches
 * or the icon is NULL, that array is null and the handler throws NotFoundException; the controller
 * declares 404 for this route.
 */
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using FluentValidation;
using Belbeno.Oik.Web.Infrastructure.Models;
using Belbeno.Oik.Web.Infrastructure.Services;
using MediatR;

namespace Belbeno.Oik.Web.Features.Placards
{
    public class QueryPlacardImage
    {
        public class Request : IRequest<string>
        {
            public int Id { get; init; }
        }

        public class RequestValidator : AbstractValidator<Request>
        {
            public RequestValidator()
            {
                // NotEmpty treats 0, the default int, as empty, so id 0 does not pass this rule.
                RuleFor(x => x.Id).NotNull().NotEmpty();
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
                // Защищенный просмотр не требует авторизации
                var infrastructure = _userService.GetCurrentUserInfrastructure(true);
                using var sql = infrastructure.CreateOikSqlConnection();
                await sql.OpenAsync(cancellationToken);

                const string sqlText =
                    @"SELECT icon
                              FROM oik_placards_types
                              WHERE id = @Id";

                var response = await sql.DbConnection.QueryFirstOrDefaultAsync<byte[]>(sqlText,
                    new
                    {
                        request.Id,
                    });

                if (response == null) throw new NotFoundException();
                
                // Decoding assumes the stored bytes are UTF-8 text. Encoding.UTF8 turns invalid
                // byte sequences into replacement characters instead of raising an error.
                return Encoding.UTF8.GetString(response);
            }
        }
    }
}
