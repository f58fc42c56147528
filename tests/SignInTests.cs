/*
 * Tests sign-in and its refusals, permission policies, and the anonymous-access switch through
 * HTTP. It then calls UserService's rights checks directly, without a host. RightsRules builds
 * UserService by hand with a fresh HttpContextAccessor, null as its second argument and empty
 * configs, which is enough for the two checks used here.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Belbeno.Oik.Tm.Interfaces;
using Belbeno.Oik.Web.Infrastructure.Models;
using Belbeno.Oik.Web.Infrastructure.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Belbeno.Oik.Web.Tests
{
    [Collection("oik")]
    public class SignInTests
    {
        private readonly OikFixture _oik;

        public SignInTests(OikFixture oik)
        {
            _oik = oik;
        }

        [Fact]
        public async Task TokenOpensTheOtherEndpoints()
        {
            var client = await _oik.Admin();
            var server = await client.GetJson("api/server");
            // A token from api/auth opens api/server, which reports the configured host and server
            // name as online.
            Assert.Equal("localhost", (string) server["host"]);
            Assert.Equal("TMS", (string) server["server"]);
            Assert.True((bool) server["isOnline"]);
        }

        [Fact]
        public async Task SignInRefusals()
        {
            var client = _oik.CreateClient();
            var wrongPassword = await client.PostAsJsonAsync("api/auth", new { u = "admin", p = "wrong" });
            Assert.Equal(HttpStatusCode.BadRequest, wrongPassword.StatusCode);
            // A wrong password is answered 400 with a message, not 401. An empty user name is
            // refused the same way, and a client without a token gets 401 from other endpoints.
            Assert.Contains("Неверное имя пользователя или пароль", await wrongPassword.Content.ReadAsStringAsync());
            var emptyUser = await client.PostAsJsonAsync("api/auth", new { u = "", p = "secret" });
            Assert.Equal(HttpStatusCode.BadRequest, emptyUser.StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/server")).StatusCode);
        }

        [Fact]
        public async Task PermissionPolicies()
        {
            var viewer = await _oik.Viewer();
            // The viewer lacks the events permission, so elix gives it 403 while admin gets 200.
            Assert.Equal(HttpStatusCode.Forbidden, (await viewer.GetAsync("api/events/elix")).StatusCode);
            var admin = await _oik.Admin();
            Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("api/events/elix")).StatusCode);
        }

        [Fact]
        public async Task AllowAnonymousOpensEveryController()
        {
            // Setting Security:AllowAnonymous through configuration lets a client without a token
            // reach controllers that otherwise demand one.
            using var anonymous = _oik.WithWebHostBuilder(b => b.ConfigureAppConfiguration(c =>
                c.AddInMemoryCollection(new Dictionary<string, string> { ["Security:AllowAnonymous"] = "true" })));
            var client = anonymous.CreateClient();
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("api/events/elix")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("api/tm/classes/status")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("api/server")).StatusCode);
        }

        [Fact]
        public void RightsRules()
        {
            // The claim holds the permission mask as a number in a string. 5 passes and 3 fails
            // for Events, and a non-number returns false rather than throwing.
            Assert.True(UserService.HasPermissionInClaim(UserPermissions.Events, "5"));
            Assert.False(UserService.HasPermissionInClaim(UserPermissions.Events, "3"));
            Assert.False(UserService.HasPermissionInClaim(UserPermissions.Events, "x"));

            var users = new UserService(new HttpContextAccessor(), null, new OikConfig(), new SecurityConfig());
            var plain = new TmUserInfo { Id = 7, GroupId = 2 };
            // Arguments are owner id, group id and user. A plain user reads only its own
            // documents, even inside its own group, and cannot read documents that have no owner.
            Assert.True(users.CanReadDocument(7, null, plain));
            Assert.False(users.CanReadDocument(8, 2, plain));
            Assert.False(users.CanReadDocument(null, null, plain));
            // The group right adds other users' documents, but only within the user's own group.
            var group = new TmUserInfo { Id = 7, GroupId = 2, Permissions = (ulong) UserPermissions.ReadGroupDocuments };
            Assert.True(users.CanReadDocument(8, 2, group));
            Assert.False(users.CanReadDocument(8, 3, group));
            // The collective right opens only documents with neither an owner nor a group.
            var collective = new TmUserInfo { Id = 7, Permissions = (ulong) UserPermissions.ReadCollectiveDocuments };
            Assert.True(users.CanReadDocument(null, null, collective));
            Assert.False(users.CanReadDocument(null, 2, collective));
            Assert.False(users.CanReadDocument(8, null, collective));
            // ReadAllDocuments opens a document whatever its owner and group.
            var all = new TmUserInfo { Id = 7, Permissions = (ulong) UserPermissions.ReadAllDocuments };
            Assert.True(users.CanReadDocument(8, 3, all));
        }
    }
}
