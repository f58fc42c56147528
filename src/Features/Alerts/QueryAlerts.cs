/*
 * Fetches the alerts through the current user's OikDataApi and maps them one to one onto DTOs with
 * short JSON keys. The request carries nothing; UserService decides from the caller's session
 * whose connection is read.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Belbeno.Oik.Web.Infrastructure.Services;
using MediatR;
using Newtonsoft.Json;

namespace Belbeno.Oik.Web.Features.Alerts
{
  /// <summary>
  /// The alerts the TM server holds, newest first.
  /// </summary>
  public class QueryAlerts
  {
    public class Request : IRequest<Response>
    {
    }

    public class Response
    {
      /// <summary>
      /// Serialized as "al", in whatever order GetAlerts returns, since the handler neither sorts
      /// nor filters.
      /// </summary>
      [JsonProperty("al")] public List<Dto> Alerts { get; init; }

      public class Dto
      {
        [JsonProperty("id")] public int Id { get; init; }
        [JsonProperty("imp")] public int Importance { get; init; }
        [JsonProperty("t")] public DateTime Time { get; init; }
        [JsonProperty("n")] public string Text { get; init; }
        [JsonProperty("tm")] public string TmAddr { get; init; }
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
        // Throws ForbiddenException when there is no session and anonymous access is not allowed.
        var infr = _userService.GetCurrentUserInfrastructure();
        var alerts = await infr.OikDataApi.GetAlerts();

        return new Response
        {
          Alerts = _mapper.Map<List<Response.Dto>>(alerts)
        };
      }
    }
  }
}
