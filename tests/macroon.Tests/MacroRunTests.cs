/*
 * Runs macros written into automation.json straight through the program's Automation object and
 * checks their effect on the Core's state. S and Auto build that file from step kinds and bodies
 * made with the L, K, B and O output fragments. Run starts a macro and returns its task, and the
 * read helpers query the Core's zones. Each test depends on the Core state left by its earlier
 * runs, so the order of Run calls inside a test matters.
 */
using Newtonsoft.Json.Linq;

namespace macroon.Tests
{
    public class MacroRunTests
    {
        /// <summary>
        /// Fragments of a step body, joined to further fields with commas.
        /// </summary>
        private const string L = "OutputId:'out-living'", K = "OutputId:'out-kitchen'", B = "OutputId:'out-bedroom'", O = "OutputId:'out-office'";

        // One step of automation.json: {Kind:{body}}.
        private static JObject S(string kind, string body) => JObject.Parse($"{{{kind}:{{{body}}}}}");

        /// <summary>
        /// Triggers and Lookups are written as empty arrays, so no macro here has a trigger or a
        /// display name.
        /// </summary>
        private static string Auto(params (string Id, JObject[] Steps)[] macros)
        {
            var json = new JObject
            {
                ["Macros"] = new JArray(macros.Select(m => new JObject { ["Id"] = m.Id, ["Steps"] = new JArray(m.Steps) })),
                ["Triggers"] = new JArray(),
                ["Lookups"] = new JArray(),
            };
            return json.ToString();
        }

        private static Task Run(string id) => TestProgram.Ext.Automation.RunMacro(id, 0);

        private static JObject Out(TestProgram p, string o) => (JObject)p.CoreZone(o)["outputs"]!.First(x => (string)x["output_id"] == o);

        private static double Vol(TestProgram p, string o) => (double)Out(p, o)["volume"]!["value"]!;

        private static string State(TestProgram p, string o) => (string)p.CoreZone(o)["state"];

        private static string Now(TestProgram p, string o) => (string)p.CoreZone(o)["now_playing"]?["one_line"]?["line1"];

        private static JArray Zones(TestProgram p) => JArray.Parse(p.Core.ZonesJson());

        [Fact]
        public async Task RunsEachStepKindOnTheCore()
        {
            await using var p = await TestProgram.Start(automation: Auto(
                ("m-volume", new[] { S("Volume", L + ",Value:55"), S("Wait", "DelayMilliSeconds:600"), S("Volume", K + ",Value:-20"),
                    S("VolumeRelative", B + ",Value:2,DurationSeconds:1") }),
                ("m-transport", new[] { S("Next", K), S("PlayQueue", K), S("Play", L), S("Next", L), S("Next", L), S("Previous", L), S("Pause", L) }),
                ("m-stop", new[] { S("PlayPause", L), S("Stop", K), S("Standby", B) }),
                ("m-library", new[] { S("PlayRadio", K + ",Source:'Jazz FM Stand-in'"), S("PlayPlaylist", B + ",Source:'Sunday Morning',Action:'Shuffle'"),
                    S("PlayTag", O + ",Tag:'Chill'") }),
                ("m-group", new[] { S("GroupOutputs", L + ",OutputIdOther:'all'") }),
                ("m-move", new[] { S("UngroupOutputs", L + ",All:true"), S("TransferZone", "OutputIdFrom:'out-living',OutputIdTo:'out-office'"),
                    S("RoonRadio", O + ",TurnOn:true"), S("Macro", "MacroId:'m-sub'") }),
                ("m-sub", new[] { S("Volume", B + ",Value:33") })));

            // Set Volume, Wait between two of them, Volume Relative ramped one step at a time.
            var run = Run("m-volume");
            // Polls every 20 ms until the macro ends; ??= keeps the first moment each volume was
            // seen, and the set keeps each distinct bedroom volume once, sorted.
            DateTime? living = null, kitchen = null;
            var bedroom = new SortedSet<double>();
            while (!run.IsCompleted)
            {
                living ??= Vol(p, "out-living") == 55 ? DateTime.UtcNow : null;
                kitchen ??= Vol(p, "out-kitchen") == -20 ? DateTime.UtcNow : null;
                bedroom.Add(Vol(p, "out-bedroom"));
                await Task.Delay(20);
            }
            await run;
            // The gap between the two first sightings must span the 600 ms Wait step.
            Assert.True((kitchen - living)?.TotalMilliseconds >= 600, $"wait: {living:O} -> {kitchen:O}");
            // Bedroom starts at 20 and ramps +2 over a second in steps of 1, so 20, 21 and 22 are
            // all seen; a jump straight to 22 would leave 21 out.
            Assert.Equal(new double[] { 20, 21, 22 }, bedroom);

            // Play Queue starts at the queue's first item, not at the current one; Next, Previous, Pause.
            await Run("m-transport");
            Assert.Equal(("playing", "First Light"), (State(p, "out-kitchen"), Now(p, "out-kitchen")));
            // Living: Play starts Harbour Lights, two Next steps reach Night Ferry, Previous goes
            // back to Low Sun, and Pause stops there.
            Assert.Equal(("paused", "Low Sun"), (State(p, "out-living"), Now(p, "out-living")));

            await Run("m-stop");
            // PlayPause turns living's pause back into playing.
            Assert.Equal("playing", State(p, "out-living"));
            Assert.Equal("stopped", State(p, "out-kitchen"));
            Assert.Equal("standby", (string)Out(p, "out-bedroom")["state"]);

            await Run("m-library");
            Assert.Equal(("playing", "Jazz FM Stand-in"), (State(p, "out-kitchen"), Now(p, "out-kitchen")));
            Assert.Equal("Low Sun", Now(p, "out-living"));
            Assert.Equal("playing", State(p, "out-bedroom"));
            Assert.True((bool)p.CoreZone("out-bedroom")["settings"]!["shuffle"]!);
            // The titles are sorted because Shuffle leaves the queue order unknown.
            var titles = JArray.Parse(p.Core.QueueJson("out-bedroom")).Select(i => (string)i["one_line"]!["line1"]).OrderBy(t => t);
            Assert.Equal(new[] { "First Light", "Harbour Lights", "Kettle Song", "Low Sun" }, titles);
            // The tag play is checked through line3 of three_line.
            Assert.Equal(("playing", "Blue Hours"), (State(p, "out-office"), (string)p.CoreZone("out-office")["now_playing"]!["three_line"]!["line3"]));

            // "all" groups every output the first can group with.
            await Run("m-group");
            Assert.Single(Zones(p));
            Assert.Equal(4, p.CoreZone("out-living")["outputs"]!.Count());

            // Ungroup All, Transfer Zone, Roon Radio, Run Macro.
            await Run("m-move");
            Assert.Equal(4, Zones(p).Count(z => z["outputs"]!.Count() == 1));
            // Office had been playing the tag; the transfer gives it living's Low Sun and leaves
            // living stopped with no now_playing.
            Assert.Equal(("playing", "Low Sun"), (State(p, "out-office"), Now(p, "out-office")));
            Assert.Equal(("stopped", null), (State(p, "out-living"), Now(p, "out-living")));
            Assert.True((bool)p.CoreZone("out-office")["settings"]!["auto_radio"]!);
            // The Macro step's nested m-sub set bedroom's volume.
            Assert.Equal(33, Vol(p, "out-bedroom"));
        }

        [Fact]
        public async Task StepRulesPlayFallbackGroupRepeatVolumeClamps()
        {
            await using var p = await TestProgram.Start(automation: Auto(
                ("m-next", new[] { S("Next", L) }),
                ("m-play", new[] { S("Play", L) }),
                ("m-group", new[] { S("GroupOutputs", L + ",OutputIdOther:'out-kitchen'"), S("GroupOutputs", B + ",OutputIdOther:'out-kitchen'") }),
                ("m-clamp", new[] { S("VolumeRelative", L + ",Value:50,Max:60"), S("VolumeRelative", K + ",Value:-20,Min:-45"),
                    S("VolumeRelative", K + ",Value:0.2,DurationSeconds:1"), S("VolumeRelative", B + ",Value:-50,DurationSeconds:1") })));

            // The stand-in allows play whenever its zone has a current track, so the program's copy
            // of the zone is told otherwise: Play then starts the queue from its first item.
            await Run("m-next");
            Assert.Equal("Low Sun", Now(p, "out-living"));
            TestProgram.Ext.Automation.Transport().ZoneByOutputId("out-living").IsPlayAllowed = false;
            await Run("m-play");
            // Harbour Lights is the queue's first item, not the Low Sun that Next moved to.
            Assert.Equal(("playing", "Harbour Lights"), (State(p, "out-living"), Now(p, "out-living")));

            // The second group with the same other output is skipped after the first succeeded.
            await Run("m-group");
            // Kitchen joined living's zone, while bedroom, whose step names the same other output,
            // stays alone.
            Assert.Equal("z-out-living", (string)p.CoreZone("out-kitchen")["zone_id"]);
            Assert.Single(p.CoreZone("out-bedroom")["outputs"]!);

            // Clamped to Max, to Min, and (the ramp's target) to the output's range 0..100; a ramp of
            // less than half a step is one command, snapped to the step.
            var run = Run("m-clamp");
            var bedroom = new SortedSet<double>();
            while (!run.IsCompleted)
            {
                bedroom.Add(Vol(p, "out-bedroom"));
                await Task.Delay(20);
            }
            await run;
            // Living's +50 is cut at Max 60 and kitchen's -20 at Min -45; kitchen's +0.2 ramp then
            // leaves it at -45.
            Assert.Equal(60, Vol(p, "out-living"));
            Assert.Equal(-45, Vol(p, "out-kitchen"));
            // Bedroom's -50 from 20 aims at -30, which is clamped to 0, and the ramp is seen
            // passing 10 on the way.
            Assert.Equal(new double[] { 0, 10, 20 }, bedroom);
        }

        [Fact]
        public async Task MacroNotRunTwiceAtOnceAndCancelStopsBeforeNextStep()
        {
            await using var p = await TestProgram.Start(automation: Auto(
                ("m-twice", new[] { S("Next", L), S("Wait", "DelayMilliSeconds:500") }),
                ("m-outer", new[] { S("Macro", "MacroId:'m-inner'"), S("Volume", L + ",Value:70") }),
                ("m-inner", new[] { S("Wait", "DelayMilliSeconds:500"), S("Volume", L + ",Value:35") })));

            var first = Run("m-twice");
            var second = Run("m-twice");
            // The second Run of m-twice returns an already completed task while the first run is
            // still in its Wait.
            Assert.True(second.IsCompleted);
            await first;
            // Only one Next happened: Harbour Lights to Low Sun.
            Assert.Equal("Low Sun", Now(p, "out-living"));
            await Run("m-twice");
            // Once the first run has ended, the macro runs again and moves on to Night Ferry.
            Assert.Equal("Night Ferry", Now(p, "out-living"));

            // Cancelled while its Run Macro step runs: that step ends, the next one is not run.
            var outer = Run("m-outer");
            // After 200 ms the outer macro is inside m-inner's 500 ms Wait.
            await Task.Delay(200);
            TestProgram.Ext.Automation.Macros!.First(m => m.Id == "m-outer").Cancel();
            await outer;
            Assert.Equal(35, Vol(p, "out-living"));
            // Waits the full 500 ms to show the 70 never arrives; Until returns false when its
            // time runs out.
            Assert.False(await TestProgram.Until(() => Vol(p, "out-living") == 70, 500));
        }
    }
}
