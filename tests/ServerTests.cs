/*
 * Checks alerts and their digest, server status and time, active placards with their type icons,
 * and plan charts against seeded data. ServerAndTime builds a separate host with anonymous access.
 * There it can turn off ServerService's connection flag without a token, and the shared fixture's
 * services are left untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Belbeno.Oik.Web.Tests
{
    [Collection("oik")]
    public class ServerTests
    {
        private readonly OikFixture _oik;

        public ServerTests(OikFixture oik)
        {
            _oik = oik;
        }

        [Fact]
        public async Task AlertsAndDigest()
        {
            var admin = await _oik.Admin();
            var alerts = (await admin.GetJson("api/alerts"))["al"]!;
            Assert.Equal(new[] { "Отключение", "Перегрузка" }, alerts.Select(a => (string) a["n"]));
            // Alerts come back in a fixed order. The first is tied to 1:1:2 with importance 3, and
            // the digest counts two alerts with importance 3.
            Assert.Equal(("1:1:2", 3), ((string) alerts[0]!["tm"], (int) alerts[0]!["imp"]));
            var digest = await admin.GetJson("api/alerts/digest");
            Assert.Equal((2, 3), ((int) digest["n"], (int) digest["imp"]));
        }

        [Fact]
        public async Task ServerAndTime()
        {
            var time = (DateTime) (await (await _oik.Admin()).GetJson("api/server/time"))["time"]!;
            // Server time is compared with local time within one minute, so both must be in the
            // same zone.
            Assert.True(Math.Abs((time - DateTime.Now).TotalMinutes) < 1);

            using var anonymous = _oik.WithWebHostBuilder(b => b.ConfigureAppConfiguration(c =>
                c.AddInMemoryCollection(new Dictionary<string, string> { ["Security:AllowAnonymous"] = "true" })));
            var client = anonymous.CreateClient();
            Assert.True((bool) (await client.GetJson("api/server"))["isOnline"]);
            // Once offline, the endpoint reports empty host and server strings and isOnline false.
            anonymous.Services.GetRequiredService<ServerService>().IsConnected = false;
            var offline = await client.GetJson("api/server");
            Assert.Equal(("", "", false), ((string) offline["host"], (string) offline["server"], (bool) offline["isOnline"]));
        }

        [Fact]
        public async Task Placards()
        {
            var admin = await _oik.Admin();
            var active = (await admin.GetJson("api/placards"))["pl"]!;
            // Three active placards. The first sits on document A's scheme.
            Assert.Equal(new[] { "Работа", "Заземлено", "Заземлено" }, active.Select(p => (string) p["typN"]));
            Assert.Equal(("00000000-0000-0000-0000-00000000000a", "Схема ПС"), ((string) active[0]!["schId"], (string) active[0]!["schN"]));
            // a placard on a scheme with no document row has no scheme id
            Assert.Equal(JTokenType.Null, active[2]!["schId"]!.Type);
            var types = (await admin.GetJson("api/placards/types"))["pl"]!;
            Assert.Equal(new[] { 1, 2 }, types.Select(t => (int) t["id"]));
            // In the list, a type's icon is sent base64-encoded. Its own .svg route returns the
            // same icon as raw SVG.
            Assert.Equal("<svg>G</svg>", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String((string) types[0]!["icon"])));
            var icon = await admin.GetAsync("api/placards/1.svg");
            Assert.Equal("image/svg+xml", icon.Content.Headers.ContentType!.MediaType);
            Assert.Equal("<svg>G</svg>", await icon.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task PlanCharts()
        {
            var admin = await _oik.Admin();
            var charts = (await admin.GetJson("api/plan-charts"))["pc"]!;
            Assert.Equal("Генерация", (string) charts.Single()["n"]);
            // The chart id taken from the list is fed back to fetch that chart's settings.
            var chart = await admin.GetJson($"api/plan-charts/{charts.Single()["id"]}");
            Assert.Equal((16842753, 16842754, 3600f, 5f, 3f),
                ((int) chart["p"], (int) chart["f"], (float) chart["stp"], (float) chart["fmu"], (float) chart["fml"]));
        }

        [Fact]
        public async Task NotFound()
        {
            var admin = await _oik.Admin();
            // Placard type 2 is listed but has no icon, type 9 does not exist, and the chart id is
            // unknown; all three give 404.
            foreach (var url in new[] { "api/placards/2.svg", "api/placards/9.svg", "api/plan-charts/00000000-0000-0000-0000-0000000000c9" })
                Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync(url)).StatusCode);
        }
    }
}
