/*
 * Drives the actions endpoints through signed-in clients from the shared fixture, then reads each
 * affected tag back from api/tm/values to check the effect. Status and Value read one status or
 * analog tag after a post. Refused posts a body that must be turned away with 400 and returns the
 * message text for matching. All classes in the oik collection share one fixture and one seeded
 * server, so whatever a post changes stays changed for the tests that run later.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Xunit;

namespace Belbeno.Oik.Web.Tests
{
    [Collection("oik")]
    public class ActionsTests
    {
        /// <summary>
        /// Given by xUnit from the oik collection, so this class shares one host and database with
        /// every other class in that collection.
        /// </summary>
        private readonly OikFixture _oik;

        public ActionsTests(OikFixture oik)
        {
            _oik = oik;
        }

        /// <summary>
        /// Takes the first entry of the s array that comes back for one status address. A missing f
        /// field counts as flags 0, so callers can compare the whole (status, flags) pair with one
        /// Equal.
        /// </summary>
        private static async Task<(int Status, int Flags)> Status(HttpClient client, string tag)
        {
            var status = (await client.GetJson($"api/tm/values?s={tag}"))["s"]![0]!;
            return ((int) status["s"], (int?) status["f"] ?? 0);
        }

        /// <summary>
        /// The same lookup for an analog, made through the a parameter. It returns the entry's v
        /// field as a float.
        /// </summary>
        private static async Task<float> Value(HttpClient client, string tag) =>
            (float) (await client.GetJson($"api/tm/values?a={tag}"))["a"]![0]!["v"];

        /// <summary>
        /// Asserts a 400 answer and returns the raw body. Callers then match the refusal message
        /// with Contains, not exact equality.
        /// </summary>
        private static async Task<string> Refused(HttpClient client, string url, object body)
        {
            var response = await client.PostAsJsonAsync(url, body);
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            return await response.Content.ReadAsStringAsync();
        }

        [Fact]
        public async Task SetStatuses()
        {
            var admin = await _oik.Admin();
            (await admin.PostAsJsonAsync("api/actions/set-statuses", new { s = new[] { "1:1:5", "1:1:6" }, v = new[] { 0, 1 } })).EnsureSuccessStatusCode();
            // Values pair with addresses by position, so 0 goes to 1:1:5 and 1 goes to 1:1:6.
            Assert.Equal(0, (await Status(admin, "1:1:5")).Status);
            Assert.Equal(1, (await Status(admin, "1:1:6")).Status);
        }

        [Fact]
        public async Task SwitchStatusManually()
        {
            var admin = await _oik.Admin();
            (await admin.PostAsJsonAsync("api/actions/switch-status", new { s = "1:1:7" })).EnsureSuccessStatusCode();
            // A plain switch leaves status 1 with flags 16. The second call also asks for a manual
            // block; it flips the status back to 0 and leaves flags 24.
            Assert.Equal((1, 16), await Status(admin, "1:1:7"));
            (await admin.PostAsJsonAsync("api/actions/switch-status", new { s = "1:1:7", alsoBlockManually = true })).EnsureSuccessStatusCode();
            Assert.Equal((0, 24), await Status(admin, "1:1:7"));
        }

        [Fact]
        public async Task TelecontrolScript()
        {
            // Only fetches the evaluated conditions for a command on 1:1:4, so nothing is sent to
            // the tag.
            var script = await (await _oik.Admin()).GetJson("api/actions/telecontrol/script?s=1:1:4&cmd=SwitchOn");
            // The script as a whole is not met even though its second condition is. The conditions
            // come back in order, each with its own met flag and text.
            Assert.False((bool) script["met"]);
            Assert.Equal(new[] { (false, "Q2 включен"), (true, "Q2 отключен") },
                script["cond"]!.Select(c => ((bool) c["met"], (string) c["t"])));
        }

        [Fact]
        public async Task Telecontrol()
        {
            var admin = await _oik.Admin();
            (await admin.PostAsJsonAsync("api/actions/telecontrol", new { s = "1:1:9", cmd = "SwitchOff" })).EnsureSuccessStatusCode();
            // A SwitchOff command shows up as status 0 on the same tag.
            Assert.Equal(0, (await Status(admin, "1:1:9")).Status);
        }

        [Fact]
        public async Task Teleregulate()
        {
            var admin = await _oik.Admin();
            (await admin.PostAsJsonAsync("api/actions/teleregulate", new { a = "1:1:2", cmd = "StepUp" })).EnsureSuccessStatusCode();
            // StepUp and then StepDown move 1:1:2 from 10 to 10.5 and back to 10. Each step is
            // 0.5, and the tag must start at 10.
            Assert.Equal(10.5f, await Value(admin, "1:1:2"));
            (await admin.PostAsJsonAsync("api/actions/teleregulate", new { a = "1:1:2", cmd = "StepDown" })).EnsureSuccessStatusCode();
            Assert.Equal(10f, await Value(admin, "1:1:2"));
            (await admin.PostAsJsonAsync("api/actions/teleregulate", new { a = "1:1:3", cmd = "Code", code = 4 })).EnsureSuccessStatusCode();
            Assert.Equal(4f, await Value(admin, "1:1:3"));
            (await admin.PostAsJsonAsync("api/actions/teleregulate", new { a = "1:1:3", cmd = "Value", value = 7.5 })).EnsureSuccessStatusCode();
            Assert.Equal(7.5f, await Value(admin, "1:1:3"));
        }

        [Fact]
        public async Task Refusals()
        {
            var admin = await _oik.Admin();
            // Two set-statuses refusals: one value for two addresses, and a value other than 0 or
            // 1.
            Assert.Contains("Количество значений не совпадает с количеством адресов",
                await Refused(admin, "api/actions/set-statuses", new { s = new[] { "1:1:5", "1:1:6" }, v = new[] { 1 } }));
            Assert.Contains("Значения могут быть равны только 0 или 1",
                await Refused(admin, "api/actions/set-statuses", new { s = new[] { "1:1:5" }, v = new[] { 2 } }));
            // Telecontrol refusals by cause: a tag with no control defined, a tag whose position
            // is not reliable, and a command blocked by its script.
            Assert.Contains("не определено телеуправление", await Refused(admin, "api/actions/telecontrol", new { s = "1:1:2", cmd = "SwitchOn" }));
            Assert.Contains("нет достоверной информации о положении", await Refused(admin, "api/actions/telecontrol", new { s = "1:1:3", cmd = "SwitchOn" }));
            var script = await Refused(admin, "api/actions/telecontrol", new { s = "1:1:4", cmd = "SwitchOn" });
            // The refusal lists the same conditions, in the same order and with the same met flags
            // as the script endpoint, marked ✘ or ✓.
            Assert.Contains("Выдача ТУ запрещена следующими условиями:\n✘ Q2 включен\n✓ Q2 отключен", script);
            // The refused command leaves 1:1:4 at status 0.
            Assert.Equal(0, (await Status(admin, "1:1:4")).Status);
            // A body without cmd is refused, and the message mentions ControlCommand.
            Assert.Contains("ControlCommand", await Refused(admin, "api/actions/telecontrol", new { s = "1:1:9" }));

            // Teleregulate refusals follow the same pattern: no regulation defined, an unreliable
            // position, and Code or Value posted without the field that command needs.
            Assert.Contains("не определено регулирование", await Refused(admin, "api/actions/teleregulate", new { a = "1:1:1", cmd = "StepUp" }));
            Assert.Contains("нет достоверной информации о положении", await Refused(admin, "api/actions/teleregulate", new { a = "1:1:4", cmd = "Code", code = 1 }));
            Assert.Contains("Code", await Refused(admin, "api/actions/teleregulate", new { a = "1:1:3", cmd = "Code" }));
            Assert.Contains("Value", await Refused(admin, "api/actions/teleregulate", new { a = "1:1:3", cmd = "Value" }));

            // A viewer gets 403 for both switch-status and telecontrol, even though both bodies
            // are well-formed.
            var viewer = await _oik.Viewer();
            Assert.Equal(HttpStatusCode.Forbidden, (await viewer.PostAsJsonAsync("api/actions/switch-status", new { s = "1:1:7" })).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await viewer.PostAsJsonAsync("api/actions/telecontrol", new { s = "1:1:9", cmd = "SwitchOn" })).StatusCode);
        }
    }
}
