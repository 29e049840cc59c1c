using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using macroon.automation;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;

namespace macroon.Tests
{
    public class TriggerFiringTests
    {
        /// <summary>
        /// Builds a macro with one Volume step. The triple-dollar raw string keeps single braces
        /// literal and splices only the {{{ }}} parts, and value goes in unquoted as a JSON number:
        /// Macro("m1","out-kitchen","-25") gives
        /// {"Id":"m1","Steps":[{"Volume":{"OutputId":"out-kitchen","Value":-25}}]}.
        /// </summary>
        private static string Macro(string id, string outputId, string value) =>
            $$$"""{"Id":"{{{id}}}","Steps":[{"Volume":{"OutputId":"{{{outputId}}}","Value":{{{value}}}}}]}""";

        /// <summary>
        /// Finds the zone holding the output in the Core's state, picks that output's entry by
        /// output_id, and returns its current volume value.
        /// </summary>
        private static float Vol(TestProgram p, string outputId) =>
            (float)p.CoreZone(outputId)!["outputs"]!.First(o => (string)o["output_id"] == outputId)["volume"]!["value"]!;

        /// <summary>
        /// The handler stays attached to the shared automation object, so runs started by any
        /// trigger after this call are queued, not only those of the current test.
        /// </summary>
        private static ConcurrentQueue<string> Runs()
        {
            var runs = new ConcurrentQueue<string>();
            TestProgram.Ext.Automation.BeforeRunMacro += id => runs.Enqueue(id);
            return runs;
        }

        [Fact]
        public async Task AlarmRunsOnceInItsMinute_AutoPlayRunsWhenItsOutputComesOnline()
        {
            // t-off points at the same output as t-auto but is disabled, so only m-auto may run
            // when the bedroom comes online; m-alarm has no trigger until the test saves one.
            await using var p = await TestProgram.Start(automation: $$$"""
                {"Macros":[{{{Macro("m-alarm", "out-kitchen", "-20")}}},{{{Macro("m-auto", "out-bedroom", "45")}}},{{{Macro("m-off", "out-living", "77")}}}],
                 "Triggers":[{"Id":"t-auto","MacroId":"m-auto","AutoPlay":{"OutputId":"out-bedroom"}},
                             {"Id":"t-off","MacroId":"m-off","Enabled":false,"AutoPlay":{"OutputId":"out-bedroom"}}],"Lookups":[]}
                """);
            var paired = DateTime.UtcNow;
            var automation = TestProgram.Ext.Automation;
            var runs = Runs();
            // Takes the bedroom offline first so that bringing it back later is a real transition,
            // and waits until the automation's own view has dropped the zone.
            p.Core.SetOutputOnline("out-bedroom", false);
            Assert.True(await TestProgram.Until(() => automation.Transport().ZoneByOutputId("out-bedroom") == null));

            // Leave at least 6 s of the alarm's minute after it fires.
            if (DateTime.Now.Second > 50)
                await Task.Delay((61 - DateTime.Now.Second) * 1000);
            // The alarm is set to the current local minute in H:mm, so at 09:05:30 it is "9:05"
            // and it should fire at once.
            automation.SaveTrigger(new Trigger { Id = "t-alarm", MacroId = "m-alarm", Alarm = new TriggerAlarm { Time = DateTime.Now.ToString("H:mm", CultureInfo.InvariantCulture) } });
            Assert.True(await TestProgram.Until(() => Vol(p, "out-kitchen") == -20, 5000));
            // Staying three more seconds inside the same minute checks that repeated checks within
            // the minute do not run the alarm again.
            await Task.Delay(3000);
            Assert.Single(runs, "m-alarm");

            // The wait is measured from the time taken just after start, and the output returns
            // only once 15.5 s have passed.
            await TestProgram.Until(() => DateTime.UtcNow > paired.AddSeconds(15.5), 20000);
            p.Core.SetOutputOnline("out-bedroom", true);
            Assert.True(await TestProgram.Until(() => Vol(p, "out-bedroom") == 45, 10000));
            Assert.DoesNotContain("m-off", runs);
            // The disabled trigger's macro would have set the living room to 77; it keeps the
            // Core's starting 30.
            Assert.Equal(30, Vol(p, "out-living"));
        }

        [Fact]
        public async Task ConstraintsEnabledAndDelayGateTriggerRuns()
        {
            await using var p = await TestProgram.Start(automation: $$$"""
                {"Macros":[{{{Macro("m1", "out-kitchen", "-25")}}}],
                 "Triggers":[{"Id":"zs-paused","MacroId":"m1","Constraints":[{"ZoneState":{"OutputId":"out-living","State":"paused"}}]},
                             {"Id":"zs-playing","MacroId":"m1","Constraints":[{"ZoneState":{"OutputId":"out-living","State":"playing"}}]}],"Lookups":[]}
                """);
            var automation = TestProgram.Ext.Automation;
            var log = NullLogger.Instance;
            // Evaluates only the trigger's constraints, without running its macro.
            Task<bool> CanExecute(Trigger t) => t.CanExecute(automation, CancellationToken.None, log);
            // more is spliced after MacroId, so it must begin with a comma; T("") gives a trigger
            // with an empty constraint list.
            Trigger T(string constraints, string more = "") =>
                JsonConvert.DeserializeObject<Trigger>($$$"""{"MacroId":"m1"{{{more}}},"Constraints":[{{{constraints}}}]}""")!;
            // Serialising the bounds turns a null argument into JSON null, which gives a span with
            // no Before.
            string Span(string after, string before) =>
                $$$"""{"TimeSpan":{"After":{{{JsonConvert.SerializeObject(after)}}},"Before":{{{JsonConvert.SerializeObject(before)}}}}}""";
            // Minutes since midnight to HH:mm, e.g. 545 gives "09:05".
            string Hm(int minute) => $"{minute / 60:00}:{minute % 60:00}";

            // State of Zone, as automation.json holds it: Living is paused.
            Assert.True(await CanExecute(automation.Triggers!.First(t => t.Id == "zs-paused")));
            Assert.False(await CanExecute(automation.Triggers!.First(t => t.Id == "zs-playing")));

            var today = DateTime.Now.DayOfWeek;
            // Lists every day but today as true, e.g. on Monday the six others.
            var otherDays = string.Join(",", Enum.GetValues<DayOfWeek>().Where(d => d != today).Select(d => $"\"{d}\":true"));
            Assert.True(await CanExecute(T($$$"""{"WeekDay":{"{{{today}}}":true}}""")));
            var notToday = T("{\"WeekDay\":{" + otherDays + "}}");
            Assert.False(await CanExecute(notToday));

            // Windows are placed an hour from now on the side that stays inside the day. At 14:30,
            // m is 870, so the first check uses "13:30" with no end, and the second uses "00:00"
            // to "13:30".
            var m = DateTime.Now.Hour * 60 + DateTime.Now.Minute;
            Assert.True(await CanExecute(T(m < 720 ? Span("00:00", Hm(m + 60)) : Span(Hm(m - 60), null))));
            // Before 02:00 an hour ago may fall on the previous day, so the span that must fail
            // starts an hour ahead and runs to 23:59 instead.
            Assert.False(await CanExecute(T(m >= 120 ? Span("00:00", Hm(m - 60)) : Span(Hm(m + 60), "23:59"))));
            // After later than Before: "after Y or before X".
            Assert.True(await CanExecute(T(m < 720 ? Span("23:00", Hm(m + 60)) : Span(Hm(m - 60), "01:00"))));

            p.Core.SetOutputOnline("out-office", false);
            Assert.True(await TestProgram.Until(() => automation.Transport().ZoneByOutputId("out-office") == null));
            Assert.True(await CanExecute(T("""{"OutputOnline":{"OutputId":"out-living"}}""")));
            Assert.False(await CanExecute(T("""{"OutputOnline":{"OutputId":"out-office"}}""")));
            // Constraints met in turn: all must hold.
            Assert.False(await CanExecute(T("""{"OutputOnline":{"OutputId":"out-living"}},{"OutputOnline":{"OutputId":"out-office"}}""")));

            var runs = Runs();
            // Neither trigger may run its macro: the first fails its weekday constraint and the
            // second is disabled. The kitchen therefore keeps its starting volume of -30.
            await automation.RunTrigger(notToday, 0, CancellationToken.None);
            await automation.RunTrigger(T("", ",\"Enabled\":false"), 0, CancellationToken.None);
            Assert.Empty(runs);
            Assert.Equal(-30, Vol(p, "out-kitchen"));

            var sw = Stopwatch.StartNew();
            long ranAfter = 0;
            // Times the run from just before RunTrigger to the moment the macro starts, so the
            // one-second delay shows as at least 900 ms.
            automation.BeforeRunMacro += _ => ranAfter = sw.ElapsedMilliseconds;
            await automation.RunTrigger(T("", ",\"DelaySeconds\":1,\"Enabled\":true"), 0, CancellationToken.None);
            Assert.Single(runs);
            Assert.InRange(ranAfter, 900, 5000);
            Assert.True(await TestProgram.Until(() => Vol(p, "out-kitchen") == -25, 5000));
        }

        /// <summary>
        /// Runs the ip tool and waits for it; its exit code is not read, so the test carries on
        /// after a step that fails.
        /// </summary>
        private static void Ip(string args)
        {
            using var proc = Process.Start(new ProcessStartInfo("ip", args) { RedirectStandardError = true })!;
            proc.WaitForExit();
        }

        [Fact]
        public async Task IpDetectionRunsItsMacroWhenAddressComesOnline()
        {
            // A network namespace behind a veth pair: its address answers pings once its side is up.
            var n = TestProgram.Address.Split('.')[3];
            string ns = $"macroon{n}", host = $"mcn{n}a", peer = $"mcn{n}b", address = $"10.213.{n}.2";
            try
            {
                Ip($"netns add {ns}");
                Ip($"link add {host} type veth peer name {peer} netns {ns}");
                Ip($"addr add 10.213.{n}.1/30 dev {host}");
                Ip($"link set {host} up");
                // The peer end gets its address but stays down, so the address does not answer
                // until the test brings it up.
                Ip($"-n {ns} addr add {address}/30 dev {peer}");
                await using var p = await TestProgram.Start(automation: $$$"""
                    {"Macros":[{{{Macro("m-ip", "out-kitchen", "-20")}}}],
                     "Triggers":[{"Id":"t-ip","MacroId":"m-ip","IPDetection":{"IP":"{{{address}}}","MinSecondsOnline":15,"MinSecondsOffline":15}}],"Lookups":[]}
                    """);
                var runs = Runs();
                // Changes in the first 20 s after the first poll only set the state.
                Assert.True(await TestProgram.Until(() => TestProgram.Log.Contains($"isOnline: {address} = False"), 10000));
                var firstPoll = DateTime.UtcNow;
                await TestProgram.Until(() => DateTime.UtcNow > firstPoll.AddSeconds(20.5), 25000);
                Assert.Empty(runs);
                // Bringing the peer up makes the address answer, which should run m-ip exactly
                // once.
                Ip($"-n {ns} link set {peer} up");
                Assert.True(await TestProgram.Until(() => Vol(p, "out-kitchen") == -20, 15000));
                Assert.Single(runs, "m-ip");
            }
            finally
            {
                // Deleting the host end also removes its veth peer, and the namespace is deleted
                // after it, even when an assertion fails.
                Ip($"link del {host}");
                Ip($"netns del {ns}");
            }
        }
    }
}
