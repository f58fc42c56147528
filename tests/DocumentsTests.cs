/*
 * Covers the document catalogue, single documents, stored contents, scheme bindings and placards,
 * scheme lookup by tag, and reports, comparing what admin and viewer may see. The constant ids
 * refer to seeded documents. Read rights shape every answer, but refusals differ by endpoint. A
 * single document gives 403. Contents and reports give 404. Bindings, placards and lookups give
 * empty lists.
 */
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Belbeno.Oik.Web.Tests
{
    [Collection("oik")]
    public class DocumentsTests
    {
        /// <summary>
        /// Fixed ids of seeded documents; Unknown matches no row.
        /// </summary>
        private const string A = "00000000-0000-0000-0000-00000000000a";
        private const string B = "00000000-0000-0000-0000-00000000000b";
        private const string C = "00000000-0000-0000-0000-00000000000c";
        private const string D = "00000000-0000-0000-0000-00000000000d";
        private const string Unknown = "00000000-0000-0000-0000-0000000000ff";

        private readonly OikFixture _oik;

        public DocumentsTests(OikFixture oik)
        {
            _oik = oik;
        }

        [Fact]
        public async Task CatalogueByReadRights()
        {
            var admin = (await (await _oik.Admin()).GetJson("api/documents"))["d"]!;
            // Admin sees all five documents. Tags come back as an array, and C has none, so its t
            // is null.
            Assert.Equal(5, admin.Count());
            var a = admin.Single(d => (string) d["id"] == A);
            Assert.Equal(new[] { "110", "пс" }, a["t"]!.Select(t => (string) t));
            Assert.Equal(1, (int) a["typ"]);
            Assert.Null(admin.Single(d => (string) d["id"] == C)["t"]!.ToObject<string[]>());

            var viewer = (await (await _oik.Viewer()).GetJson("api/documents"))["d"]!;
            // The viewer sees only C and D, by name, in that order.
            Assert.Equal(new[] { "Документ C", "Документ D" }, viewer.Select(d => (string) d["n"]));
        }

        [Fact]
        public async Task OneDocument()
        {
            var admin = await _oik.Admin();
            // B returns its type and owning user id. An unknown id is 404, while an existing but
            // unreadable one is 403.
            var doc = await admin.GetJson($"api/documents/{B}");
            Assert.Equal(3, (int) doc["typ"]);
            Assert.Equal(2, (int) doc["userId"]);
            Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"api/documents/{Unknown}")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await (await _oik.Viewer()).GetAsync($"api/documents/{B}")).StatusCode);
        }

        [Fact]
        public async Task Contents()
        {
            var admin = await _oik.Admin();
            // Each content route answers with its own media type, and the body is the stored
            // content exactly.
            var pdf = await admin.GetAsync($"api/pdf/{D}.pdf");
            Assert.Equal("application/pdf", pdf.Content.Headers.ContentType!.MediaType);
            Assert.Equal("%PDF-D", await pdf.Content.ReadAsStringAsync());
            var svg = await admin.GetAsync($"api/svg/{C}.svg");
            Assert.Equal("image/svg+xml", svg.Content.Headers.ContentType!.MediaType);
            Assert.Equal("<svg>C</svg>", await svg.Content.ReadAsStringAsync());
            var scheme = await admin.GetAsync($"api/scheme/{A}.json");
            Assert.Equal("application/json", scheme.Content.Headers.ContentType!.MediaType);
            Assert.Equal("{\"n\":\"A\"}", await scheme.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task MissingOrUnreadableContentsAreNotFound()
        {
            var admin = await _oik.Admin();
            // A has no SVG and Unknown has no row, so both give 404. A viewer asking for A's
            // scheme also gets 404 rather than 403, while C stays readable to it.
            Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"api/svg/{A}.svg")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"api/pdf/{Unknown}.pdf")).StatusCode);
            var viewer = await _oik.Viewer();
            Assert.Equal(HttpStatusCode.NotFound, (await viewer.GetAsync($"api/scheme/{A}.json")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await viewer.GetAsync($"api/svg/{C}.svg")).StatusCode);
        }

        [Fact]
        public async Task BindingsAndPlacards()
        {
            var admin = await _oik.Admin();
            // Bindings come back in bt order 1, 2. The first carries its tag address as an integer
            // in tma and a null v.
            var bindings = (await admin.GetJson($"api/scheme/{A}/bindings"))["b"]!;
            Assert.Equal(new[] { 1, 2 }, bindings.Select(b => (int) b["bt"]));
            Assert.Equal(16842753, (int) bindings[0]!["tma"]);
            Assert.Null(bindings[0]!["v"]);
            var placards = (await admin.GetJson($"api/scheme/{A}/placards"))["pl"]!;
            // Placards on scheme A report their type name and position. A viewer without rights to
            // A gets empty lists instead of an error.
            Assert.Equal(new[] { "Работа", "Заземлено" }, placards.Select(p => (string) p["typN"]));
            Assert.Equal(3, (int) placards[0]!["pos"]);

            var viewer = await _oik.Viewer();
            Assert.Empty((await viewer.GetJson($"api/scheme/{A}/bindings"))["b"]!);
            Assert.Empty((await viewer.GetJson($"api/scheme/{A}/placards"))["pl"]!);
        }

        [Fact]
        public async Task FindSchemesByTag()
        {
            var admin = await _oik.Admin();
            // A status tag can sit on several schemes, so names are sorted before comparing. The
            // analog lookup finds only A, and its userId is null.
            var byStatus = (await admin.GetJson("api/scheme/find/s/1:1:1"))["sch"]!;
            Assert.Equal(new[] { "Схема E", "Схема ПС" }, byStatus.Select(s => (string) s["n"]).OrderBy(n => n));
            var byAnalog = (await admin.GetJson("api/scheme/find/a/1:1:1"))["sch"]!;
            Assert.Equal(A, (string) byAnalog.Single()["id"]);
            Assert.Null(byAnalog.Single()["userId"]);
            // A viewer's lookup leaves out schemes it can't read instead of refusing the request.
            Assert.Empty((await (await _oik.Viewer()).GetJson("api/scheme/find/s/1:1:1"))["sch"]!);
            // scheme 30 has no document row
            foreach (var url in new[] { "api/scheme/find/s/1:1:2", "api/scheme/find/a/1:1:2" })
                Assert.Equal(JTokenType.Null, (await admin.GetJson(url))["sch"]!.Single()["id"]!.Type);
            // An address with two parts is refused with 400, and the message repeats the address.
            var malformed = await admin.GetAsync("api/scheme/find/s/1:1");
            Assert.Equal(HttpStatusCode.BadRequest, malformed.StatusCode);
            Assert.Contains("1:1", await malformed.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Reports()
        {
            var admin = await _oik.Admin();
            // Only B has a report. A without one, an unknown id, and a viewer lacking rights to B
            // all get 404.
            Assert.Equal("<Report Name=\"B\"/>", await admin.GetStringAsync($"api/report/{B}"));
            Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"api/report/{A}")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"api/report/{Unknown}")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await (await _oik.Viewer()).GetAsync($"api/report/{B}")).StatusCode);
        }
    }
}
