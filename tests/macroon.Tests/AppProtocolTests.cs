/*
 * Drives the program through its app connection and checks the answers and their effect on the
 * Core. TestProgram.Start runs the program with an optional automation.json, and AppClient.Connect
 * opens a client whose first message is welcome. Send sends an anonymous object as a command, and
 * Next waits for a message of a given type, optionally one matching a predicate. Results are read
 * from those replies or from the Core's own state through CoreZone. Commands take effect
 * asynchronously, so Core reads go through TestProgram.Until, which reports whether its condition
 * came true in time.
 */
using Newtonsoft.Json.Linq;

namespace macroon.Tests
{
    public class AppProtocolTests
    {
        /// <summary>
        /// Looks up output o on the Core's side: CoreZone gives the zone holding it, and First
        /// throws if that zone lists no such output.
        /// </summary>
        private static JObject Out(TestProgram p, string o) => (JObject)p.CoreZone(o)["outputs"]!.First(x => (string)x["output_id"] == o);

        private static double Vol(TestProgram p, string o) => (double)Out(p, o)["volume"]!["value"]!;

        private static string State(TestProgram p, string o) => (string)p.CoreZone(o)["state"];

        /// <summary>
        /// The ?. chain gives null for a zone with nothing playing, so a stopped zone compares as
        /// null instead of throwing.
        /// </summary>
        private static string Now(TestProgram p, string o) => (string)p.CoreZone(o)["now_playing"]?["one_line"]?["line1"];

        /// <summary>
        /// Searches every zone in a message the app received; FirstOrDefault gives null when the
        /// message leaves the output out, so the ?. chains in the predicates below return false for
        /// updates about other zones.
        /// </summary>
        private static JToken AppOutput(JObject msg, string o) => msg["zones"]!.SelectMany(z => z["outputs"]!).FirstOrDefault(x => (string)x["output_id"] == o);

        [Fact]
        public async Task AnswersTheAppsRequests()
        {
            // Newtonsoft reads this single-quoted JSON; the one macro sets out-living to 44, so
            // run_macro has an effect to wait for.
            await using var p = await TestProgram.Start(automation: "{'Macros':[{'Id':'m-app','Steps':[{'Volume':{'OutputId':'out-living','Value':44}}]}]}");
            await using var app = await AppClient.Connect();
            var welcome = await app.Next("welcome");
            // Each output starts in a zone of its own, whose id is z- plus the output id; sorting
            // makes the check independent of the order the zones are listed in.
            Assert.Equal(new[] { "z-out-bedroom", "z-out-kitchen", "z-out-living", "z-out-office" }, welcome!["zones"]!.Select(z => (string)z["zone_id"]).OrderBy(z => z));

            await app.Send(new { command = "get_macros" });
            var macros = await app.Next("get_macros_result");
            Assert.Equal("m-app", (string)macros!["get_macro_result"]!.Single()["id"]);
            await app.Send(new { command = "run_macro", macro_id = "m-app" });
            // run_macro gets no reply that the test waits on, so success shows as the Core's
            // volume reaching 44.
            Assert.True(await TestProgram.Until(() => Vol(p, "out-living") == 44), "run_macro");

            await app.Send(new { command = "get_zone", zone_id = "z-out-kitchen" });
            // Only a zones_changed carrying exactly one zone counts as the get_zone answer; any
            // update with more zones is skipped.
            var zone = await app.Next("zones_changed", m => m["zones"]!.Count() == 1);
            Assert.Equal("z-out-kitchen", (string)zone!["zones"]![0]!["zone_id"]);

            await app.Send(new { command = "get_queue", zone_id = "z-out-living" });
            // The predicate skips queue_changed messages that carry no queue_items array.
            var queue = await app.Next("queue_changed", m => m["queue_items"]?.Type == JTokenType.Array);
            Assert.Equal("z-out-living", (string)queue!["queue_zone_id"]);
            // The reply holds the Core's queue item ids in the Core's order.
            Assert.Equal(JArray.Parse(p.Core.QueueJson("z-out-living")).Select(i => (long)i["queue_item_id"]), queue["queue_items"]!.Select(i => (long)i["queue_item_id"]));

            // The Core's image of the asked size: a PNG 64 pixels wide.
            await app.Send(new { command = "get_image", image_key = "img-track-blue-1", image_size = 64, image_tag = "t1" });
            var image = (await app.Next("set_image"))?["image"];
            Assert.NotNull(image);
            var body = image["body"]!["data"]!.Select(b => (int)b).ToArray();
            Assert.Equal(("img-track-blue-1", "t1"), ((string)image["image_key"], (string)image["image_tag"]));
            // The first four bytes of the PNG signature.
            Assert.Equal(new[] { 137, 80, 78, 71 }, body.Take(4));
            // The width is the big-endian int at offset 16, after the 8-byte signature, the 4-byte
            // chunk length and the 4-byte IHDR type; a width of 64 is the bytes 0, 0, 0, 64.
            Assert.Equal(64, (body[16] << 24) | (body[17] << 16) | (body[18] << 8) | body[19]);

            await app.Send(new { command = "keep_alive" });
            // keep_alive is answered with a keep_alive message.
            Assert.NotNull(await app.Next("keep_alive"));

            // browse_and_load lists the stations; browse on an item with a zone plays it there.
            await app.Send(new { command = "browse_and_load", tag = "b1", browse_options = new { hierarchy = "internet_radio", pop_all = true } });
            var load = await app.Next("load_result");
            Assert.Equal("b1", (string)load!["tag"]);
            // The item_key of this list entry is what the browse below must send back.
            var station = load["load_result"]!["items"]!.First(i => (string)i["title"] == "Jazz FM Stand-in");
            await app.Send(new { command = "browse", browse_options = new { hierarchy = "internet_radio", item_key = (string)station["item_key"], zone_or_output_id = "out-bedroom" } });
            Assert.True(await TestProgram.Until(() => Now(p, "out-bedroom") == "Jazz FM Stand-in"), "browse");
        }

        [Fact]
        public async Task CommandsReachTheCoreAndChangesArePushedToEveryClient()
        {
            await using var p = await TestProgram.Start();
            await using var a = await AppClient.Connect();
            await using var b = await AppClient.Connect();
            // Each client takes its welcome first, so the later Next calls look at messages after
            // it; b never sends a command, so what b receives shows the push to every client.
            foreach (var c in new[] { a, b })
                Assert.NotNull(await c.Next("welcome"));

            await a.Send(new { command = "set_volume", set_volumes = new[] { new { output_id = "out-living", value = 50 } } });
            foreach (var c in new[] { a, b })
                Assert.NotNull(await c.Next("zones_changed", m => (double?)AppOutput(m, "out-living")?["volume"]?["value"] == 50));

            // Relative only by +1 or -1: the +5 is dropped.
            await a.Send(new
            {
                command = "set_volumes",
                set_volumes = new[] { new { output_id = "out-living", value = 5, absolute = false }, new { output_id = "out-kitchen", value = -25, absolute = true },
                    new { output_id = "out-bedroom", value = 1, absolute = false } },
            });
            // Bedroom is waited on as 20 + 1 = 21; the other two entries are then read without
            // waiting.
            Assert.True(await TestProgram.Until(() => Vol(p, "out-bedroom") == 21), "set_volumes relative");
            // Kitchen takes the absolute -25, and living keeps the 50 set above because its +5 was
            // dropped.
            Assert.Equal((-25, 50), (Vol(p, "out-kitchen"), Vol(p, "out-living")));

            await a.Send(new { command = "change_settings", zone_id = "z-out-kitchen", settings_shuffle = new { shuffle = true }, settings_loop = new { loop = "loop_one" },
                settings_radio = new { auto_radio = true } });
            // Only loop is waited on; shuffle and auto_radio are then read once.
            Assert.True(await TestProgram.Until(() => (string)p.CoreZone("out-kitchen")["settings"]!["loop"] == "loop_one"), "change_settings");
            Assert.Equal((true, true), ((bool)p.CoreZone("out-kitchen")["settings"]!["shuffle"]!, (bool)p.CoreZone("out-kitchen")["settings"]!["auto_radio"]!));

            // Each step waits for both state and track before the next command goes out; the
            // tuple's command variable becomes the anonymous object's command property.
            foreach (var (command, state, now) in new[] { ("play", "playing", "Harbour Lights"), ("next", "playing", "Low Sun"), ("prev", "playing", "Harbour Lights"), ("pause", "paused", "Harbour Lights") })
            {
                await a.Send(new { command, zone_id = "z-out-living" });
                Assert.True(await TestProgram.Until(() => State(p, "out-living") == state && Now(p, "out-living") == now), command);
            }

            // Index 2 is the third item of living's queue, Night Ferry in the checks below.
            var third = JArray.Parse(p.Core.QueueJson("z-out-living"))[2]["queue_item_id"]!;
            await a.Send(new { command = "play_from_here", zone_id = "z-out-living", queue_item_id = (long)third });
            Assert.True(await TestProgram.Until(() => State(p, "out-living") == "playing" && Now(p, "out-living") == "Night Ferry"), "play_from_here");

            await a.Send(new { command = "transfer_zone", zone_id = "z-out-living", zone_id_dest = "z-out-bedroom" });
            Assert.True(await TestProgram.Until(() => Now(p, "out-bedroom") == "Night Ferry" && State(p, "out-living") == "stopped"), "transfer_zone");
            // b never sent the transfer, yet it receives the bedroom queue.
            Assert.NotNull(await b.Next("queue_changed", m => (string)m["queue_zone_id"] == "z-out-bedroom"));

            await a.Send(new { command = "standby", output_id = "out-kitchen" });
            // Standby is an output state, so it is read from the output's entry, not from the zone
            // state.
            Assert.True(await TestProgram.Until(() => (string)Out(p, "out-kitchen")["state"] == "standby"), "standby");
        }

        [Fact]
        public async Task SleepTimerPausesAndStandsByThenRestart()
        {
            await using var p = await TestProgram.Start();
            await using var app = await AppClient.Connect();
            Assert.NotNull(await app.Next("welcome"));
            // Standby reaches every output of the timer's zone.
            await TestProgram.Ext.Automation.Transport().GroupOutputs(new[] { "out-kitchen", "out-bedroom" });
            Assert.True(await TestProgram.Until(() => (string)p.CoreZone("out-bedroom")["zone_id"] == "z-out-kitchen"), "group");
            foreach (var zone in new[] { "z-out-living", "z-out-kitchen" })
                await app.Send(new { command = "play", zone_id = zone });
            Assert.True(await TestProgram.Until(() => State(p, "out-living") == "playing" && State(p, "out-kitchen") == "playing"), "play");

            // Timer times are Unix milliseconds: due is 1.5 s from now, and later is 3,600,000 ms
            // (one hour) after due, so only the first two timers fire during the test.
            var due = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 1500;
            var later = due + 3600000;
            await app.Send(new { command = "set_timer", output_id = "out-living", sleep_timer = new { time = due, standby = false, fadeout = false } });
            await app.Send(new { command = "set_timer", output_id = "out-kitchen", sleep_timer = new { time = due, standby = true, fadeout = false } });
            await app.Send(new { command = "set_timer", output_id = "out-office", sleep_timer = new { time = later, standby = false, fadeout = true } });
            foreach (var (output, time, standby, fadeout) in new[] { ("out-living", due, false, false), ("out-kitchen", due, true, false), ("out-office", later, false, true) })
            {
                // Each wait matches that output's own timer time, so the flags are checked on the
                // update that carried that timer.
                var msg = await app.Next("zones_changed", m => AppOutput(m, output)?["sleep_timer"]?["time"]?.Value<long>() == time);
                var timer = AppOutput(msg!, output)["sleep_timer"]!;
                Assert.Equal((standby, fadeout), ((bool)timer["standby"]!, (bool)timer["fadeout"]!));
            }

            // Within 6 seconds, living's timer (no standby) pauses its zone, and kitchen's timer
            // (with standby) puts both kitchen and the grouped bedroom into standby.
            Assert.True(await TestProgram.Until(() => State(p, "out-living") == "paused" && (string)Out(p, "out-kitchen")["state"] == "standby" && (string)Out(p, "out-bedroom")["state"] == "standby", 6000), "sleep timer");
            Assert.Equal("paused", (string)Out(p, "out-living")["state"]);
            // Office's timer is an hour away, and its zone was never played.
            Assert.Equal("stopped", State(p, "out-office"));

            // restart: the loop ends this extension and starts a new one that pairs again.
            var old = TestProgram.Ext;
            await app.Send(new { command = "restart" });
            // The wait ends once Ext is a different, connected instance, allowing 15 seconds for
            // it to pair.
            Assert.True(await TestProgram.Until(() => TestProgram.Ext != old && TestProgram.Ext.IsConnected, 15000), "restart");
            await using var again = await AppClient.Connect();
            Assert.NotNull(await again.Next("welcome"));
        }
    }
}
