/*
 * Runs GET requests against the tag endpoints under api/tm and api/tm-tree with an admin client
 * from the shared OikFixture. It checks the JSON bodies by their short field keys against data the
 * fixture provides. The tests read the data but never change it, so their order does not matter.
 * The last test checks that malformed requests get status 400.
 */
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Belbeno.Oik.Web.Tests
{
    /// <summary>
    /// xUnit shares one OikFixture instance across every class in the "oik" collection and does not
    /// run those classes in parallel.
    /// </summary>
    [Collection("oik")]
    public class TagsTests
    {
        private readonly OikFixture _oik;

        public TagsTests(OikFixture oik)
        {
            _oik = oik;
        }

        /// <summary>
        /// Takes each element's "tm" value in order, so Assert.Equal on the result checks order as
        /// well as content. An element with no "tm" gives a null entry.
        /// </summary>
        private static string[] Tags(JToken list) => list.Select(t => (string) t["tm"]).ToArray();

        [Fact]
        public async Task ValuesInfoAndBoth()
        {
            var admin = await _oik.Admin();
            // The request names two tags in s and one in a. The assertion fixes the order of the
            // returned s entries as well as their s values.
            var values = await admin.GetJson("api/tm/values?s=1:1:2,1:1:1&a=1:1:1");
            Assert.Equal(new[] { 0, 1 }, values["s"]!.Select(s => (int) s["s"]));
            Assert.NotNull(values["s"]![1]!["t"]);
            Assert.Equal(110.5f, (float) values["a"]![0]!["v"]);

            var info = await admin.GetJson("api/tm/info?s=1:1:1,1:1:2&a=1:1:1");
            var q1 = info["s"]![0]!;
            Assert.Equal(("Q1", 1, 2), ((string) q1["n"], (int) q1["cl"], (int) q1["imp"]));
            Assert.Equal(new[] { "Откл", "Вкл", "Обрыв", "Неисправность" }, q1["capt"]!.ToObject<string[]>());
            Assert.Equal(new[] { "Ремонт", "нет", "да" }, q1["f1"]!.ToObject<string[]>());
            // The JObject indexer returns C# null only for a missing key, so this passes only if
            // q1 has no "f2" property at all.
            Assert.Null(q1["f2"]);
            Assert.Equal(("U", "кВ", 1), ((string) info["a"]![0]!["n"], (string) info["a"]![0]!["u"], (int) info["a"]![0]!["pr"]));
            Assert.Equal(1, (int) info["a"]![0]!["cl"]);

            var both = await admin.GetJson("api/tm?s=1:1:1&a=1:1:1");
            Assert.Equal(("1:1:1", "Q1", 1), ((string) both["s"]![0]!["tm"], (string) both["s"]![0]!["n"], (int) both["s"]![0]!["s"]));
            Assert.Equal(("U", 110.5f), ((string) both["a"]![0]!["n"], (float) both["a"]![0]!["v"]));
        }

        [Fact]
        public async Task SavedLists()
        {
            var admin = await _oik.Admin();
            // The list names must come back in exactly this order.
            Assert.Equal(new[] { "Мой список", "Общий" }, (await admin.GetJson("api/tm/lists"))["l"]!.Select(l => (string) l["name"]));
            var mine = await admin.GetJson("api/tm/lists/00000000-0000-0000-0000-000000000101");
            Assert.Equal("Мой список", (string) mine["name"]);
            Assert.Equal(("1:1:1", "Q1"), ((string) mine["s"]![0]!["tm"], (string) mine["s"]![0]!["n"]));
            Assert.Equal(110.5f, (float) mine["a"]![0]!["v"]);
            // This saved list exists but has an empty s array.
            Assert.Empty((await admin.GetJson("api/tm/lists/00000000-0000-0000-0000-000000000103"))["s"]!);
            // GetAsync is used instead of GetJson so the status code can be read without parsing a
            // body.
            Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("api/tm/lists/00000000-0000-0000-0000-000000000102")).StatusCode);
        }

        [Fact]
        public async Task Classes()
        {
            var admin = await _oik.Admin();
            Assert.Equal(new[] { "Выключатели", "Разъединители" }, (await admin.GetJson("api/tm/classes/status"))["cl"]!.Select(c => (string) c["n"]));
            Assert.Equal(new[] { 1, 2 }, (await admin.GetJson("api/tm/classes/analog"))["cl"]!.Select(c => (int) c["id"]));
        }

        [Fact]
        public async Task LookupFilters()
        {
            var admin = await _oik.Admin();
            Assert.Equal(new[] { "1:1:8" }, Tags((await admin.GetJson("api/tm/lookup/status?s2=2"))["s"]!));
            Assert.Equal(new[] { "1:1:3" }, Tags((await admin.GetJson("api/tm/lookup/status?f=Unreliable"))["s"]!));
            Assert.Equal(new[] { "1:1:2" }, Tags((await admin.GetJson("api/tm/lookup/status?cl=2"))["s"]!));
            // The same ctm value is paired with Newer here and Older below. Only containment is
            // checked, so other tags may also match either filter.
            var recent = Tags((await admin.GetJson("api/tm/lookup/status?cto=Newer&ctm=60"))["s"]!);
            Assert.Contains("1:1:1", recent);
            Assert.DoesNotContain("1:1:2", recent);
            Assert.Contains("1:1:2", Tags((await admin.GetJson("api/tm/lookup/status?cto=Older&ctm=60"))["s"]!));

            var analogs = (await admin.GetJson("api/tm/lookup/analog?cl=1"))["a"]!;
            Assert.Equal(new[] { "1:1:1", "1:1:4" }, Tags(analogs));
            Assert.Equal("кВ", (string) analogs[0]!["u"]);
            // Unlike the status lookup, this f filter takes a number instead of a name.
            Assert.Equal(new[] { "1:1:4" }, Tags((await admin.GetJson("api/tm/lookup/analog?f=1"))["a"]!));
        }

        [Fact]
        public async Task TmTree()
        {
            var admin = await _oik.Admin();
            Assert.Equal(new[] { "Канал 1", "Канал 2" }, (await admin.GetJson("api/tm-tree"))["ch"]!.Select(c => (string) c["n"]));
            Assert.Equal(new[] { 1, 2 }, (await admin.GetJson("api/tm-tree/1"))["rtu"]!.Select(r => (int) r["rtuId"]));
            var names = await admin.GetJson("api/tm-tree/1/1");
            Assert.Equal(("Канал 1", "КП 1"), ((string) names["chN"], (string) names["rtuN"]));
            var statuses = (await admin.GetJson("api/tm-tree/1/1/s"))["s"]!;
            // Nine status tags sit under this node. Only the first one's tm and n are checked.
            Assert.Equal(9, statuses.Count());
            Assert.Equal(("1:1:1", "Q1"), ((string) statuses[0]!["tm"], (string) statuses[0]!["n"]));
            Assert.Equal(new[] { "U", "P", "Q", "I" }, (await admin.GetJson("api/tm-tree/1/1/a"))["a"]!.Select(a => (string) a["n"]));
        }

        [Fact]
        public async Task Refusals()
        {
            var admin = await _oik.Admin();
            // Each URL must be refused with 400: no query, an empty s list, a non-numeric part, a
            // zero last part, a zero in the tree path, and tree id 255.
            foreach (var url in new[] { "api/tm/values", "api/tm/info?s=", "api/tm?a=1:x:1", "api/tm/values?s=1:1:0", "api/tm-tree/1/0", "api/tm-tree/255" })
                Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync(url)).StatusCode);
        }
    }
}
