/*
 * Checks behaviour of the web host as a whole rather than of one endpoint: the published OpenAPI
 * schema and docs page, the single-page shell served at the root, and the status code for errors
 * outside validation.
 */
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Belbeno.Oik.Web.Tests
{
    [Collection("oik")]
    public class ApiTests
    {
        private readonly OikFixture _oik;

        public ApiTests(OikFixture oik)
        {
            _oik = oik;
        }

        [Fact]
        public async Task OpenApiDocumentHoldsTheValidatorsRules()
        {
            var client = _oik.CreateClient();
            var schemas = (await client.GetJson("swagger/v1/swagger.json"))["components"]!["schemas"]!.Values();
            // The switch-status request schema is found by its alsoBlockManually property. Its
            // required s and its minLength of 1 show that the validator's rules reached the
            // document.
            var switchStatus = schemas.Single(s => (s["properties"] as JObject)?.ContainsKey("alsoBlockManually") == true);
            Assert.Equal(new[] { "s" }, switchStatus["required"]!.Select(r => (string) r));
            Assert.Equal(1, (int) switchStatus["properties"]!["s"]!["minLength"]);
            Assert.Contains("redoc", await client.GetStringAsync("swagger"));
        }

        [Fact]
        public async Task PageAtRoot()
        {
            var page = await _oik.CreateClient().GetAsync("/");
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            Assert.Contains("<div id=\"root\"></div>", await page.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task AnyOtherErrorIs500()
        {
            // A non-numeric cl filter is expected to come back as 500, not as a 400 validation
            // refusal.
            var response = await (await _oik.Admin()).GetAsync("api/events/archive?start=2026-01-10T00:00:00&end=2026-01-11T00:00:00&cl=x");
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        }
    }
}
