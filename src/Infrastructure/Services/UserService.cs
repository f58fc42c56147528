using System;
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Belbeno.Oik.Tm.Api;
using Belbeno.Oik.Tm.Interfaces;
using Belbeno.Oik.Tm.Utils;
using Belbeno.Oik.Web.Infrastructure.Models;
using Belbeno.Oik.Web.Infrastructure.Util;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

namespace Belbeno.Oik.Web.Infrastructure.Services
{
    /// <summary>
    /// Keeps the signed-in users' own TM/RB connections, one per session named in the token, and
    /// decides what the current user may read. On stop it disconnects the sessions.
    /// </summary>
    public class UserService : IHostedService
    {
        private const string SessionClaim     = "session";
        private const string PermissionsClaim = "permissions";

        private readonly ConcurrentDictionary<string, UserInfrastructure> _sessions = new();
        private readonly IHttpContextAccessor  _httpContextAccessor;
        private readonly ICommonInfrastructure _commonInfrastructure;
        private readonly OikConfig             _oikConfig;
        private readonly SecurityConfig        _securityConfig;

        public UserService(IHttpContextAccessor httpContextAccessor, ICommonInfrastructure commonInfrastructure,
                           OikConfig oikConfig, SecurityConfig securityConfig)
        {
            _httpContextAccessor  = httpContextAccessor;
            _commonInfrastructure = commonInfrastructure;
            _oikConfig            = oikConfig;
            _securityConfig       = securityConfig;
        }

        /// <summary>
        /// Connects to the TM and RB servers as the user, the way TmStartup connects, and answers a
        /// token for the new session; null when a connection fails (Tms.GetLastError tells why).
        /// </summary>
        public string SignIn(string user, string password)
        {
            Tms.SetUserCredentials(user, password);
            var tmCid = Tms.Connect(null, TmStartup.CreateTmConnectionString(_oikConfig), TmStartup.ApplicationName, null, nint.Zero);
            if (tmCid == 0)
                return null;
            var rbCid = Tms.Connect(null, TmStartup.CreateRbConnectionString(_oikConfig), TmStartup.ApplicationName, Tms.EmptyTmCallbackDelegate, nint.Zero);
            var rbPort = rbCid == 0 ? 0 : Tms.OpenSqlRedirector(rbCid);
            if (rbPort == 0)
            {
                Tms.Terminate(tmCid, rbCid);
                return null;
            }

            var userInfo = Tms.GetUserInfo(tmCid, _oikConfig.Tm);
            var infr = new UserInfrastructure(new OikDataApi(), new TmsApi(), new OikSqlApi(), new UserServerService());
            infr.InitializeTm(tmCid, rbCid, rbPort, userInfo, Tms.GetTmServerFeatures(tmCid));
            var sessionId = Guid.NewGuid().ToString();
            _sessions[sessionId] = infr;

            return AuthorizationUtil.GenerateToken(new ClaimsIdentity(new[]
            {
                new Claim(SessionClaim, sessionId),
                new Claim(ClaimTypes.Name, userInfo.Name),
                new Claim(PermissionsClaim, userInfo.Permissions.ToString())
            }));
        }

        private UserInfrastructure GetCurrentSession()
        {
            var sessionId = _httpContextAccessor.HttpContext?.User.FindFirst(SessionClaim)?.Value;
            return sessionId != null && _sessions.TryGetValue(sessionId, out var infr) ? infr : null;
        }

        /// <summary>
        /// The signed-in user's infrastructure; the service's shared one when nobody is signed in and
        /// either allowAnonymous or the AllowAnonymous setting allows it.
        /// </summary>
        public ICommonInfrastructure GetCurrentUserInfrastructure(bool allowAnonymous = false) =>
            GetCurrentSession() ?? (allowAnonymous || _securityConfig.AllowAnonymous
                ? _commonInfrastructure
                : throw new ForbiddenException());

        public TmUserInfo GetCurrentUserInfo() => GetCurrentUserInfrastructure().TmUserInfo;

        private static bool HasPermission(TmUserInfo user, UserPermissions permission) =>
            ((UserPermissions) user.Permissions).HasFlag(permission);

        public bool CanReadAllDocuments(TmUserInfo user) => HasPermission(user, UserPermissions.ReadAllDocuments);

        public bool CanReadCollectiveDocuments(TmUserInfo user) => HasPermission(user, UserPermissions.ReadCollectiveDocuments);

        public bool CanReadGroupDocuments(TmUserInfo user) => HasPermission(user, UserPermissions.ReadGroupDocuments);

        /// <summary>
        /// The rule of the catalogue's WHERE: all documents, collective ones (no owner and no group),
        /// the user's group's, or the user's own.
        /// </summary>
        public bool CanReadDocument(int? userId, int? groupId, TmUserInfo user = null)
        {
            user ??= GetCurrentUserInfo();
            return CanReadAllDocuments(user)
                   || (CanReadCollectiveDocuments(user) && userId == null && groupId == null)
                   || (CanReadGroupDocuments(user) && groupId != null && groupId == user.GroupId)
                   || userId == user.Id;
        }

        public static bool HasPermissionInClaim(UserPermissions permission, string claimValue) =>
            ulong.TryParse(claimValue, out var mask) && ((UserPermissions) mask).HasFlag(permission);

        public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken)
        {
            foreach (var infr in _sessions.Values)
            {
                Tms.Terminate(infr.TmCid, infr.RbCid);
                infr.TerminateTm();
            }
            _sessions.Clear();
            return Task.CompletedTask;
        }
    }
}
