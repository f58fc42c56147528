/*
 * Reads saved tag lists from the oik_tmtag_list table through Dapper. QueryTmTagList loads one
 * list by id when the current user owns it or it is public. It decodes the list's JSON tags column
 * into status and analog objects, loads their properties and state through the data API, and maps
 * them to shared DTOs. QueryTmTagLists returns the id, name and public flag of every list the user
 * can see, sorted by name. Each handler opens a connection from the user's infrastructure and
 * disposes it when the method ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Dapper;
using FluentValidation;
using Belbeno.Oik.Tm.Interfaces;
using Belbeno.Oik.Tm.Utils;
using Belbeno.Oik.Web.Infrastructure.Services;
using MediatR;
using Newtonsoft.Json;

namespace Belbeno.Oik.Web.Features.Tm
{
    public class QueryTmTagList
    {
        public class Request : IRequest<Response>
        {
            public Guid Id { get; init; }
        }
        
        public class RequestValidator : AbstractValidator<Request>
        {
            public RequestValidator()
            {
                // NotEmpty rejects default(Guid), so a request without a usable id never reaches
                // the handler.
                RuleFor(q => q.Id).NotNull().NotEmpty();
            }
        }

        public class Response
        {
            public string Name { get; init; }
            [JsonProperty("s")]
            public List<SharedTmStatusDto> Statuses { get; init; }
            [JsonProperty("a")] 
            public List<SharedTmAnalogDto> Analogs { get; init; }
        }

        /// <summary>
        /// Thrown by the handler when no visible row matches the id, or when the matching row has
        /// an empty name.
        /// </summary>
        public class ResponseNotFoundException : Exception
        {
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
                var infr = _userService.GetCurrentUserInfrastructure();
                var user = _userService.GetCurrentUserInfo();

                using var sql = infr.CreateOikSqlConnection();
                await sql.OpenAsync();

                // A row is visible when the user owns it, or when another user owns it and it is
                // marked public.
                const string commandText = @"SELECT name, tags
                              FROM oik_tmtag_list
                              WHERE (id = @Id) AND ((ownerid = @userId) OR (ownerid != @userId AND ispublic))";
                // Dapper maps the two columns to the tuple by position. With no row, the default
                // tuple leaves name and jsonTags null, which the check below turns into
                // ResponseNotFoundException.
                var (name, jsonTags) = await sql.DbConnection.QueryFirstOrDefaultAsync<(string, string)>(commandText, new { Id = request.Id, userId = user.Id });

                if (string.IsNullOrEmpty(name))
                    throw new ResponseNotFoundException();

                var response = new Response {
                    Name = name,
                    Statuses = new List<SharedTmStatusDto>(),
                    Analogs = new List<SharedTmAnalogDto>()
                };

                // A list whose tags column is empty, or decodes to null, returns its name with
                // empty collections and skips the data API entirely.
                if (!TryParseJsonTags(jsonTags, out var tmStatuses, out var tmAnalogs))
                    return response;

                // This is the same concurrent load as in QueryTmInfo; mapping waits until all four
                // calls complete.
                await Task.WhenAll(new[] {
                    infr.OikDataApi.UpdateTagsPropertiesAndClassData(tmAnalogs),
                    infr.OikDataApi.UpdateAnalogs(tmAnalogs), // also, preload state of tags
                    infr.OikDataApi.UpdateTagsPropertiesAndClassData(tmStatuses),
                    infr.OikDataApi.UpdateStatuses(tmStatuses) // also, preload state of tags
                });

                // The mapped tags are added to the empty lists created above, so a response always
                // carries non-null collections.
                response.Statuses.AddRange(_mapper.Map<List<SharedTmStatusDto>>(tmStatuses));
                response.Analogs.AddRange(_mapper.Map<List<SharedTmAnalogDto>>(tmAnalogs));
                
                return response;
            }
            
            /// <summary>
            /// This is the shape expected in the tags column: arrays of raw addresses under
            /// "Statuses" and "Analogs". Newtonsoft matches these names case-insensitively. A
            /// missing array leaves its property null.
            /// </summary>
            private class JsonTags
            {
                public List<uint> Statuses { get; set; }
                public List<uint> Analogs { get; set; }
            }

            /// <summary>
            /// Both out lists are always created, even when the method returns false. For example,
            /// {"Statuses":[5]} yields one TmStatus at status address 5, no analogs, and returns
            /// true. Text that is not valid JSON makes DeserializeObject throw rather than return
            /// false.
            /// </summary>
            private static bool TryParseJsonTags(string jsonTags, out List<TmStatus> tmStatuses, out List<TmAnalog> tmAnalogs)
            {
                tmStatuses = new List<TmStatus>();
                tmAnalogs = new List<TmAnalog>();
                
                if (String.IsNullOrEmpty(jsonTags))
                    return false;

                var obj = JsonConvert.DeserializeObject<JsonTags>(jsonTags);
                if (obj == null)
                    return false;

                // Each array is optional, so a list may hold only statuses or only analogs.
                if (!obj.Statuses.IsNullOrEmpty())
                    tmStatuses.AddRange(obj.Statuses.Select(addr => new TmStatus(new TmAddr(TmType.Status, addr))));
                if (!obj.Analogs.IsNullOrEmpty())
                    tmAnalogs.AddRange(obj.Analogs.Select(addr => new TmAnalog(new TmAddr(TmType.Analog, addr))));
                
                return true;
            }
        }
    }

    public class QueryTmTagLists
    {
        public class Request : IRequest<Response>
        {
        }

        public class Response
        {
            [JsonProperty("l")]
            public List<Dto> Lists { get; init; }

            public class Dto
            {
                public Guid Id { get; set; }
                public string Name { get; set; }
                public bool IsPublic { get; set; }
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
                var infr = _userService.GetCurrentUserInfrastructure();
                var user = _userService.GetCurrentUserInfo();

                using var sql = infr.CreateOikSqlConnection();
                await sql.OpenAsync(cancellationToken);

                // This uses the same visibility test as QueryTmTagList, without the id condition.
                const string commandText = @"SELECT id, name, ispublic
                              FROM oik_tmtag_list
                              WHERE (ownerid = @userId) OR (ownerid != @userId AND ispublic)
                              ORDER BY name";
                // Dapper binds id, name and ispublic to Dto properties by column name, ignoring
                // case.
                var tagLists = await sql.DbConnection.QueryAsync<Response.Dto>(commandText, new { userId = user.Id });

                return new Response {
                    Lists = tagLists.ToList()
                };
            }
        }
    }
}
