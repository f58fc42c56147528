/*
 * Builds one test server for the oik collection. The constructor runs seed.sql against the local
 * database before the host starts. ConfigureWebHost then swaps the licence-checking hosted service
 * for TmConnection. Because the swap inserts at index 0, TmConnection is the first hosted service
 * the generic host starts, so the shared infrastructure is initialized before the others run.
 * SignIn posts credentials to api/auth and puts the returned token on a fresh client as a bearer
 * header; Admin and Viewer are the two accounts the test classes use.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Belbeno.Oik.Tm;
using Belbeno.Oik.Tm.Interfaces;
using Belbeno.Oik.Tm.Utils;
using Belbeno.Oik.Web.Infrastructure.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Belbeno.Oik.Web.Tests
{
    /// <summary>
    /// The real Startup against the stand-in database, with TmStartup taken out: the licence stand-in
    /// refuses, so the tests begin behind that check and do what TmStartup does after it.
    /// </summary>
    public class OikFixture : WebApplicationFactory<Program>
    {
        public OikFixture()
        {
            // today goes in as a parameter so the seed can place rows relative to the current day,
            // which the today-window tests read.
            using var db = TmServerStandIn.Open(TmServerStandIn.CreateConnectionString("localhost"));
            using var seed = db.CreateCommand();
            seed.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.sql"));
            seed.Parameters.AddWithValue("today", DateTime.Today);
            seed.ExecuteNonQuery();
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseEnvironment("Production");
            builder.ConfigureTestServices(services =>
            {
                // Single throws unless exactly one TmStartup registration exists, so any change to
                // how it is registered fails every test at start-up.
                var tmStartup = services.Single(s => s.ImplementationType == typeof(TmStartup));
                services.Remove(tmStartup);
                // Registered as a singleton IHostedService so the host builds it once and resolves
                // ICommonInfrastructure and OikConfig from the container.
                services.Insert(0, ServiceDescriptor.Singleton<IHostedService, TmConnection>());
            });
        }

        /// <summary>
        /// TmStartup's steps after the licence check: connect TM and RB, open the redirector,
        /// initialize the shared infrastructure.
        /// </summary>
        private class TmConnection : IHostedService
        {
            private readonly ICommonInfrastructure _infr;
            private readonly OikConfig _config;

            public TmConnection(ICommonInfrastructure infr, OikConfig config)
            {
                _infr = infr;
                _config = config;
            }

            public Task StartAsync(CancellationToken cancellationToken)
            {
                // Credentials are set first, so both connections below open as the configured
                // user.
                Tms.SetUserCredentials(_config.User, _config.Password);
                var tmCid = Tms.Connect(null, TmStartup.CreateTmConnectionString(_config), TmStartup.ApplicationName, null, nint.Zero);
                // Only the RB connection is given a callback, the empty delegate Tms provides.
                var rbCid = Tms.Connect(null, TmStartup.CreateRbConnectionString(_config), TmStartup.ApplicationName, Tms.EmptyTmCallbackDelegate, nint.Zero);
                // The redirector is opened on the RB connection, while user info and server
                // features are read through the TM connection. All of them go to the
                // infrastructure in one call.
                _infr.InitializeTm(tmCid, rbCid, Tms.OpenSqlRedirector(rbCid), Tms.GetUserInfo(tmCid, _config.Tm), Tms.GetTmServerFeatures(tmCid));
                return Task.CompletedTask;
            }

            /// <summary>
            /// Nothing is disconnected on stop.
            /// </summary>
            public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        }

        /// <summary>
        /// A client signed in as the stand-in user (seed.sql).
        /// </summary>
        public async Task<HttpClient> SignIn(string user, string password)
        {
            var client = CreateClient();
            var response = await client.PostAsJsonAsync("api/auth", new { u = user, p = password });
            response.EnsureSuccessStatusCode();
            var token = JObject.Parse(await response.Content.ReadAsStringAsync())["token"]!.ToString();
            // Every request on this client now carries the token. Each SignIn call makes a new
            // client, so admin and viewer clients never share headers.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return client;
        }

        public Task<HttpClient> Admin() => SignIn("admin", "secret");

        public Task<HttpClient> Viewer() => SignIn("viewer", "view");
    }

    [CollectionDefinition("oik")]
    public class OikCollection : ICollectionFixture<OikFixture>
    {
    }

    public static class HttpClientExtensions
    {
        /// <summary>
        /// When the response is unsuccessful, fails the test with the URL, status code and body, so
        /// a broken endpoint reports its own message instead of a JSON parse error.
        /// </summary>
        public static async Task<JToken> GetJson(this HttpClient client, string url)
        {
            var response = await client.GetAsync(url);
            Assert.True(response.IsSuccessStatusCode, $"{url}: {(int) response.StatusCode} {await response.Content.ReadAsStringAsync()}");
            return JToken.Parse(await response.Content.ReadAsStringAsync());
        }
    }
}
