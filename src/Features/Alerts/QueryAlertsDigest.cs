using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Belbeno.Oik.Web.Infrastructure.Services;
using MediatR;
using Newtonsoft.Json;

namespace Belbeno.Oik.Web.Features.Alerts
{
  /// <summary>
  /// How many alerts there are and the highest importance among them, without the list itself.
  /// </summary>
  public class QueryAlertsDigest
  {
    public class Request : IRequest<Response>
    {
    }

    public class Response
    {
      [JsonProperty("n")] public int Count { get; init; }

      /// <summary>
      /// Null when there are no alerts.
      /// </summary>
      [JsonProperty("imp")] public int? MaxImportance { get; init; }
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
        var alerts = (await infr.OikDataApi.GetAlerts()).ToList();

        return new Response
        {
          Count = alerts.Count,
          MaxImportance = alerts.Count == 0 ? null : alerts.Max(a => a.Importance)
        };
      }
    }
  }
}
