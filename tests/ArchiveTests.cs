/*
 * Exercises the event archive, impulse archive and analog retro endpoints against rows from
 * seed.sql, plus one bulk insert made straight into the database. The expected values are those
 * seeded rows: three events in the seeded day, and impulse and retro samples inside the two-hour
 * window held in Day. ValidatorsRefuse checks that query validation answers 400 to a set of
 * malformed parameter combinations.
 */
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Belbeno.Oik.Tm;
using Dapper;
using Xunit;

namespace Belbeno.Oik.Web.Tests
{
    [Collection("oik")]
    public class ArchiveTests
    {
        /// <summary>
        /// The two-hour window shared by the impulse and retro queries. A 3600-second step splits
        /// it into two buckets.
        /// </summary>
        private const string Day = "startTime=2026-01-10T00:00:00&endTime=2026-01-10T01:59:59";

        private readonly OikFixture _oik;

        public ArchiveTests(OikFixture oik)
        {
            _oik = oik;
        }

        [Fact]
        public async Task ElixAndLatest()
        {
            var admin = await _oik.Admin();
            // m from elix is used as a count. It must be at least 4, and latest with that quantity
            // must return exactly m events.
            var m = (int) (await admin.GetJson("api/events/elix"))["elix"]!["m"]!;
            Assert.True(m >= 4);
            var latest = (await admin.GetJson($"api/events/latest?quantity={m}"))["ev"]!;
            Assert.Equal(m, latest.Count());
            Assert.Equal("Q1 включен", (string) latest[0]!["n"]);
            Assert.Single((await admin.GetJson("api/events/latest?quantity=1"))["ev"]!);
        }

        [Fact]
        public async Task ArchiveFilters()
        {
            var admin = await _oik.Admin();
            // Local helper that fetches the seeded day's archive with one extra filter and reduces
            // it to the event texts, in the order returned.
            async Task<string[]> Texts(string filter) =>
                (await admin.GetJson($"api/events/archive?start=2026-01-10T00:00:00&end=2026-01-10T23:59:59{filter}"))["ev"]!
                .Select(e => (string) e["n"]).ToArray();

            var all = await admin.GetJson("api/events/archive?start=2026-01-10T00:00:00&end=2026-01-10T23:59:59");
            // With no filter the day holds three events. Each filter below keeps a subset: by
            // type, importance, status tag, analog tag and class. The same address 1:1:1 gives
            // different events under s and under a.
            Assert.Equal(3, (int) all["totalCount"]);
            Assert.Equal("Изменение состояния", (string) all["ev"]![0]!["typ"]);
            Assert.Equal("1:1:1", (string) all["ev"]![0]!["tm"]);
            Assert.Equal(new[] { "U высокое" }, await Texts("&typ=Alarm"));
            Assert.Equal(new[] { "Q1 включен", "Q2 отключен" }, await Texts("&imp=3"));
            Assert.Equal(new[] { "Q1 включен" }, await Texts("&s=1:1:1"));
            Assert.Equal(new[] { "U высокое" }, await Texts("&a=1:1:1"));
            Assert.Equal(new[] { "Q2 отключен" }, await Texts("&cl=2"));
        }

        [Fact]
        public async Task ArchiveGivesAtMost1000WithTheTotal()
        {
            // Writes 1001 events with one shared timestamp, outside the seeded day, so the cap
            // shows up without changing the counts other tests expect.
            using (var db = TmServerStandIn.Open(TmServerStandIn.CreateConnectionString("localhost")))
                await db.ExecuteAsync("INSERT INTO tm_events (time, type, text) SELECT '2025-06-01', 1, 'e' FROM generate_series(1, 1001)");
            var archive = await (await _oik.Admin()).GetJson("api/events/archive?start=2025-06-01T00:00:00&end=2025-06-02T00:00:00");
            // count is the number of rows returned, capped at 1000, while totalCount still reports
            // all 1001 that match.
            Assert.Equal(1000, (int) archive["count"]);
            Assert.Equal(1001, (int) archive["totalCount"]);
            Assert.Equal(1000, archive["ev"]!.Count());
        }

        [Fact]
        public async Task ImpulseArchive()
        {
            var admin = await _oik.Admin();
            // Raw samples come back as stored. The fourth is flagged isU, and the first has no isU
            // field at all.
            var instant = (await admin.GetJson($"api/impulse-archive/instant?analog=1:1:2&{Day}"))["retro"]!;
            Assert.Equal(new[] { 1f, 2f, 6f, 4f }, instant.Select(v => (float) v["v"]));
            Assert.True((bool) instant[3]!["isU"]);
            Assert.Null(instant[0]!["isU"]);

            // Hourly averages. The first hour averages 1, 2 and 6 to 3, with minimum 1 and maximum
            // 6. The second hour holds only 4, and its isU matches the flagged sample.
            var average = (await admin.GetJson($"api/impulse-archive/average?analog=1:1:2&{Day}&step=3600"))["retro"]!;
            Assert.Equal(new[] { (3f, 1f, 6f), (4f, 4f, 4f) }, average.Select(v => ((float) v["v"], (float) v["i"], (float) v["a"])));
            Assert.True((bool) average[1]!["isU"]);

            var today = (await admin.GetJson("api/impulse-archive/today-average?analog=1:1:2"))["retro"]!;
            Assert.Equal(3f, (float) today[0]!["v"]);
        }

        [Fact]
        public async Task AnalogRetro()
        {
            var admin = await _oik.Admin();
            var retro = (await admin.GetJson($"api/retro?analog=1:1:1&{Day}&step=3600"))["retro"]!;
            // With a 3600-second step the window yields one value per hour. With retroIndex=1 and
            // no step, the same window yields the single value 99.
            Assert.Equal(new[] { 15f, 40f }, retro.Select(v => (float) v["v"]));
            var index = (await admin.GetJson($"api/retro?analog=1:1:1&{Day}&retroIndex=1"))["retro"]!;
            Assert.Equal(new[] { 99f }, index.Select(v => (float) v["v"]));

            // The today endpoint picks its window from timeInterval. With none given, it returns
            // both the Today and the Tomorrow value.
            async Task<float[]> Window(string interval) =>
                (await admin.GetJson($"api/retro/today?analog=1:1:1{interval}"))["retro"]!.Select(v => (float) v["v"]).ToArray();
            Assert.Equal(new[] { 11f }, await Window("&timeInterval=Today"));
            Assert.Equal(new[] { 22f }, await Window("&timeInterval=Tomorrow"));
            Assert.Equal(new[] { 11f, 22f }, await Window(""));
        }

        [Fact]
        public async Task ValidatorsRefuse()
        {
            var admin = await _oik.Admin();
            // Each URL breaks one rule: missing start, end before start, missing endTime, an empty
            // range, an oversized step, a negative step, and a missing analog.
            foreach (var url in new[]
                     {
                         "api/events/archive?end=2026-01-10T00:00:00",
                         "api/events/archive?start=2026-01-10T00:00:00&end=2026-01-09T00:00:00",
                         "api/impulse-archive/average?analog=1:1:2&startTime=2026-01-10T00:00:00",
                         "api/retro?analog=1:1:1&startTime=2026-01-10T00:00:00&endTime=2026-01-10T00:00:00",
                         $"api/retro?analog=1:1:1&{Day}&step=2419201",
                         "api/retro/today?analog=1:1:1&step=-1",
                         "api/impulse-archive/today-average"
                     })
                Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync(url)).StatusCode);
        }
    }
}
