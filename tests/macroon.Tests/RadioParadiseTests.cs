/*
 * Runs a macro whose one step plays Radio Paradise Main Mix on the living-room output, using the
 * app's run_macro command. It then asks for the zone until its now_playing shows the song from the
 * Radio Paradise API on port 8191 instead of the station's own lines. The first test compares the
 * one-, two- and three-line texts with the API's reply and checks that get_image returns the cover
 * for the extension's image key. The second checks that the station's lines and image key stay
 * when the config turns the feature off.
 */
using Newtonsoft.Json.Linq;

namespace macroon.Tests
{
    public class RadioParadiseTests
    {
        private const string Automation = "{'Macros':[{'Id':'m-rp','Steps':[{'PlayRadio':{'OutputId':'out-living','Source':'Radio Paradise Main Mix'}}]}]}";
        /// <summary>
        /// Start of the image keys the extension gives Radio Paradise covers; the rest of the key
        /// is the cover's URL, fetched in the first test.
        /// </summary>
        private const string Prefix = "radioparadise.mainmix.";

        // Plays the station through the app's run_macro.
        private static async Task Play(TestProgram p, AppClient app)
        {
            Assert.NotNull(await app.Next("welcome"));
            await app.Send(new { command = "run_macro", macro_id = "m-rp" });
            Assert.True(await TestProgram.Until(() => (string)p.CoreZone("out-living")["state"] == "playing"), "station not playing");
        }

        // The living room's now_playing as the app is sent it, asked until the condition holds.
        private static async Task<JObject> GetZone(AppClient app, Func<JObject, bool> condition)
        {
            // Up to 10 tries 500 ms apart; a missed reply or a failed condition just leads to the
            // next get_zone, and null is returned after the last.
            for (int i = 0; i < 10; i++)
            {
                await app.Send(new { command = "get_zone", zone_id = "z-out-living" });
                // Only a zones_changed holding exactly one zone is taken as the reply.
                var msg = await app.Next("zones_changed", m => m["zones"]!.Count() == 1, 2000);
                var np = (JObject)msg?["zones"]![0]!["now_playing"];
                if (np != null && condition(np))
                    return np;
                await Task.Delay(500);
            }
            return null;
        }

        private static int[] Bytes(JToken body) => body["data"]!.Select(b => (int)b).ToArray();

        [Fact]
        public async Task SendsRadioParadiseTrackAndCoverToTheApp()
        {
            await using var p = await TestProgram.Start(automation: Automation);
            await using var app = await AppClient.Connect();
            using var http = new HttpClient();
            var api = $"http://{TestProgram.Address}:8191/api/now_playing?chan=0";

            await Play(p, app);
            // RP's song changes every 30 s and the program asks again 2 s later, so look again then.
            JObject np = null, rp = null;
            // At most two passes: the second runs only when the shown title doesn't match the
            // API's, since the song may have changed between the two reads.
            for (int i = 0; i < 2 && (rp == null || (string)np["three_line"]!["line1"] != (string)rp["title"]); i++)
            {
                if (i > 0)
                    await Task.Delay(2500);
                np = await GetZone(app, n => ((string)n["image_key"]).StartsWith(Prefix));
                Assert.NotNull(np);
                rp = JObject.Parse(await http.GetStringAsync(api));
            }
            Assert.Equal((string)rp!["title"], (string)np!["three_line"]!["line1"]);
            Assert.Equal((string)rp["artist"], (string)np["three_line"]!["line2"]);
            // line3 must begin with the album followed by the year in parentheses.
            Assert.StartsWith($"{rp["album"]} ({rp["year"]})", (string)np["three_line"]!["line3"]);
            Assert.Equal((string)rp["artist"] + "\n[RP Main Mix]", (string)np["two_line"]!["line2"]);
            Assert.StartsWith((string)rp["title"], (string)np["one_line"]!["line1"]);

            // get_image for RP's key: the cover as "unscaled", the Core's image of the station as body.
            var key = (string)np["image_key"];
            Assert.Equal(Prefix + rp["cover"], key);
            var cover = (await http.GetByteArrayAsync(key.Substring(Prefix.Length))).Select(b => (int)b);
            await app.Send(new { command = "get_image", image_key = key, image_size = 100 });
            var image = (await app.Next("set_image"))?["image"];
            Assert.NotNull(image);
            Assert.Equal(key, (string)image["image_key"]);
            Assert.Equal(cover, Bytes(image["unscaled"]!));
            var body = Bytes(image["body"]!);
            // Reads bytes 16 to 19 as a big-endian 32-bit number, which must equal the image_size
            // of 100 that was asked for.
            Assert.Equal(100, (body[16] << 24) | (body[17] << 16) | (body[18] << 8) | body[19]);
        }

        [Fact]
        public async Task DisabledInConfigKeepsTheStationsLines()
        {
            // Start parses this single-quoted config with JObject.Parse and writes it back as
            // standard JSON.
            await using var p = await TestProgram.Start(config: "{'disable_radio_paradise':true}", automation: Automation);
            await using var app = await AppClient.Connect();
            // RP's lines would be there within 2 s (see the test above).
            await Task.Delay(2000);
            await Play(p, app);
            // Any now_playing is accepted, so the first reply is the one checked.
            var np = await GetZone(app, n => true);
            Assert.Equal("Radio Paradise Main Mix", (string)np!["one_line"]!["line1"]);
            Assert.Equal(("Live", "Radio Paradise Main Mix"), ((string)np["two_line"]!["line1"], (string)np["two_line"]!["line2"]));
            Assert.Equal("img-station-rp-main", (string)np["image_key"]);
        }
    }
}
