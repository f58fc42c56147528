/*
 * Sets a batch of statuses to 0 or 1 for the current user's infrastructure. The request pairs the
 * "s" address strings with the "v" values by position. The validator requires both lists to be
 * non-empty, of equal length and to hold only 0 or 1. The handler parses the addresses and writes
 * each value in list order, awaiting one SetStatus call at a time.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using MediatR;
using Newtonsoft.Json;
using Belbeno.Oik.Web.Infrastructure.Services;

namespace Belbeno.Oik.Web.Features.Actions
{
    public class CommandSetStatuses
    {
        public class Request : IRequest
        {
            [JsonProperty("s")]
            public List<string> Statuses { get; init; } = new();

            [JsonProperty("v")]
            public List<int> Values { get; init; } = new();
        }

        public class RequestValidator : AbstractValidator<Request>
        {
            public RequestValidator()
            {
                RuleFor(q => q.Statuses).NotNull().NotEmpty();
                RuleFor(q => q.Values).NotNull().NotEmpty();
                // Pairs are matched by index, so counts must agree; for example, three addresses
                // with two values fail this rule.
                RuleFor(q => q).Must(q => q.Statuses?.Count == q.Values?.Count).WithMessage("Количество значений не совпадает с количеством адресов");
                RuleFor(q => q).Must(q =>
                {
                    var values = q.Values;
                    if (values == null)
                        return false;
                    // A null list fails here as well as in the NotNull rule; for example, values
                    // [0, 1, 2] fail because of the 2.
                    return values.All(v => (v == 0 || v == 1));
                }).WithMessage("Значения могут быть равны только 0 или 1");
            }
        }

        public class Handler : AsyncRequestHandler<Request>
        {
            private readonly UserService _userService;

            public Handler(UserService userService)
            {
                _userService = userService;
            }

            protected override async Task Handle(Request request, CancellationToken cancellationToken)
            {
                var infr = _userService.GetCurrentUserInfrastructure();

                // The parsed list is materialized so it can be indexed in step with
                // request.Values.
                var tmStatuses = TmTagsParser.ParseTmStatusList(request.Statuses).ToList();
                for (var index = 0; index < tmStatuses.Count; index++)
                {
                    var (s, b, c) = tmStatuses[index].TmAddr.GetTuple();
                    // Calls run one after another: if one throws, the loop stops, the later
                    // statuses are not sent, and the earlier calls have already completed.
                    await infr.OikDataApi.SetStatus(s, b, c, request.Values[index]);
                }
            }
        }
    }
}
