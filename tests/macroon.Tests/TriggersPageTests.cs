/*
 * Tests the Triggers page through bUnit against a running program. Render puts the program's
 * service provider into the bUnit container, so the page reads and changes the same
 * TestProgram.Ext.Automation object the program uses. Each test drives the editor through DOM
 * events on selects, inputs and buttons. It then checks the result in three places: the
 * automation's in-memory triggers, the rendered markup, and data/automation.json as read back by
 * SavedTriggers. Automation supplies two macros whose lookups give them the display names Morning
 * and Evening, which the listing shows.
 */
using AngleSharp.Dom;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using roon_extension_macroon.Pages;
using RoonCoreStandIn;

namespace macroon.Tests
{
    public class TriggersPageTests
    {
        /// <summary>
        /// Each macro has a single Wait step. The Lookups map m1 and m2 to Morning and Evening, and
        /// those names are what the page lists rather than the ids.
        /// </summary>
        private const string Automation = """
            {"Macros":[{"Id":"m1","Steps":[{"Wait":{"DelaySeconds":1}}]},{"Id":"m2","Steps":[{"Wait":{"DelaySeconds":1}}]}],
             "Triggers":[],"Lookups":[{"MacroId":"m1","DisplayName":"Morning"},{"MacroId":"m2","DisplayName":"Evening"}]}
            """;

        private static IRenderedComponent<Triggers> Render(BunitContext ctx, TestProgram p)
        {
            // Registers the running program's provider, so services the page resolves come from
            // the same program the test drives.
            ctx.Services.AddSingleton(p.Provider);
            // Loose mode lets JS calls the test has not set up return defaults instead of failing
            // the render.
            ctx.JSInterop.Mode = JSRuntimeMode.Loose;
            return ctx.Render<Triggers>();
        }

        /// <summary>
        /// Matches the trimmed button text exactly; First throws if no button matches, which fails
        /// the test at that step.
        /// </summary>
        private static void Click(IRenderedComponent<Triggers> cut, string text) =>
            cut.FindAll("button").First(b => b.TextContent.Trim() == text).Click();

        /// <summary>
        /// A constraint is added in two steps: pick its kind in sel_constraint, then click the
        /// button that holds the plus icon.
        /// </summary>
        private static void AddConstraint(IRenderedComponent<Triggers> cut, string kind)
        {
            cut.Find("select[name=sel_constraint]").Change(kind);
            cut.Find("span.oi-plus").ParentElement!.Click();
        }

        /// <summary>
        /// Reads the file from disk, so the checks prove the change was saved and not only held in
        /// memory.
        /// </summary>
        private static JToken SavedTriggers(TestProgram p) =>
            JObject.Parse(File.ReadAllText(Path.Combine(p.Dir, "data", "automation.json")))["Triggers"]!;

        [Fact]
        public async Task ListsTriggers_AddsAlarmWithWeekdayAndTimespan_RefusesInvalidTimes_ZeroesNegativeDelays()
        {
            // Inserts one existing AutoPlay trigger t0 with a delay and a ZoneState constraint, so
            // the listing has something to show.
            await using var p = await TestProgram.Start(automation: Automation.Replace("\"Triggers\":[]", """
                "Triggers":[{"Id":"t0","MacroId":"m1","DelaySeconds":3,"AutoPlay":{"OutputId":"out-bedroom"},
                             "Constraints":[{"ZoneState":{"OutputId":"out-living","State":"playing"}}]}]
                """));
            await using var ctx = new BunitContext();
            var cut = Render(ctx, p);
            var automation = TestProgram.Ext.Automation;
            cut.Find("button.btn-macro").Click();
            var listed = cut.Find("table").TextContent;
            Assert.Contains("AutoPlay (Bedroom)", listed);
            Assert.Contains("Morning", listed);
            Assert.Contains("DelaySeconds = 3", listed);
            // State of Zone comes only from automation.json; its title shows as the other kinds do.
            Assert.Contains("State\u00A0of\u00A0Zone", listed);
            Assert.Contains("Living Room is playing", listed);

            Click(cut, "Add Trigger");
            cut.Find("select[name=sel_macro]").Change("m2");
            // The new trigger is filled with invalid values on purpose: 24:00 is no valid alarm
            // time, and both delays are negative.
            cut.Find("input[type=text]").Change("24:00");
            cut.FindAll("input[type=number]")[0].Change("-5");
            cut.FindAll("input[type=number]")[1].Change("-100");
            AddConstraint(cut, "sel_constraint_weekday");
            // The first weekday checkbox is Monday, as the later check on
            // Constraints[0].WeekDay.Monday confirms.
            cut.FindAll("input[type=checkbox]")[0].Change(true);
            AddConstraint(cut, "sel_constraint_timespan");
            Click(cut, "Save");
            // The save is refused because of the invalid time, so only t0 exists.
            Assert.Single(automation.Triggers!);

            cut.FindAll("input[type=text]")[0].Change("7:30");
            // "8" is rejected as a span bound, so the editor stays open and nothing is added even
            // though the alarm time is now valid.
            cut.FindAll("input[type=text]")[1].Change("8");
            Click(cut, "Save");
            Assert.Single(automation.Triggers!);
            Assert.Contains("Edit Trigger", cut.Markup);

            cut.FindAll("input[type=text]")[1].Change("08:00");
            cut.FindAll("input[type=text]")[2].Change("22:00");
            Click(cut, "Save");
            // With 08:00 and 22:00 the save goes through. The two negative delays, -5 and -100,
            // are stored as 0 rather than refusing the save.
            Assert.Equal(2, automation.Triggers!.Length);
            var t = automation.Triggers[1];
            Assert.NotNull(t.Id);
            Assert.Equal("m2", t.MacroId);
            Assert.Equal("7:30", t.Alarm.Time);
            Assert.Equal(0, t.DelaySeconds);
            Assert.Equal(0, t.DelayMilliSeconds);
            Assert.True(t.Constraints[0].WeekDay!.Monday);
            Assert.Equal("08:00", t.Constraints[1].TimeSpan!.After);
            Assert.Equal("22:00", t.Constraints[1].TimeSpan!.Before);
            var saved = SavedTriggers(p)[1]!;
            Assert.Equal("7:30", (string)saved["Alarm"]!["Time"]);
            Assert.Equal(0, (int)saved["DelaySeconds"]!);
            Assert.Equal(2, saved["Constraints"]!.Count());
            var row = cut.FindAll("button.btn-macro")[1].TextContent;
            Assert.Contains("Alarm", row);
            Assert.Contains("Evening", row);
        }

        [Fact]
        public async Task IpDetectionAndAutoPlayTriggers_EnableDisableEditDelete()
        {
            await using var p = await TestProgram.Start(automation: Automation);
            await using var ctx = new BunitContext();
            var cut = Render(ctx, p);
            var automation = TestProgram.Ext.Automation;

            Click(cut, "Add Trigger");
            // Switching the type replaces the form, so the number inputs below are the IP
            // detection minimums.
            cut.Find("select[name=sel_type]").Change("TriggerIPDetection");
            cut.Find("input[size='15']").Change("10.213.99.1");
            cut.FindAll("input[type=number]")[0].Change("5");
            cut.FindAll("input[type=number]")[1].Change("0");
            Click(cut, "Save");
            var ip = Assert.Single(automation.Triggers!).IPDetection;
            Assert.Equal("10.213.99.1", ip.IP);
            // Values below 15 are raised to 15 on save: 5 online and 0 offline both come out as
            // 15.
            Assert.Equal(15, ip.MinSecondsOnline);
            Assert.Equal(15, ip.MinSecondsOffline);

            Click(cut, "Add Trigger");
            cut.Find("select[name=sel_type]").Change("TriggerAutoPlay");
            cut.Find("select[name=sel_output]").Change("out-kitchen");
            AddConstraint(cut, "sel_constraint_output_online");
            cut.Find("select[name=sel_outputonline]").Change("out-bedroom");
            Click(cut, "Save");
            Assert.Equal(2, automation.Triggers!.Length);
            var auto = automation.Triggers[1];
            Assert.Equal("out-kitchen", auto.AutoPlay.OutputId);
            // Saving as AutoPlay leaves no Alarm on the trigger.
            Assert.Null(auto.Alarm);
            Assert.Equal("out-bedroom", auto.Constraints.Single().OutputOnline!.OutputId);
            Assert.Contains("AutoPlay (Kitchen)", cut.Markup);

            cut.FindAll("button.btn-macro")[0].Click();
            // Clicking a row shows its enabled checkbox, and each change is written to
            // automation.json at once. The last change leaves the IP trigger disabled for the edit
            // check.
            cut.Find("input[type=checkbox]").Change(false);
            Assert.False(automation.Triggers[0].IsEnabled);
            Assert.False((bool)SavedTriggers(p)[0]!["Enabled"]!);
            cut.Find("input[type=checkbox]").Change(true);
            Assert.True((bool)SavedTriggers(p)[0]!["Enabled"]!);
            cut.Find("input[type=checkbox]").Change(false);

            // Editing keeps the trigger (same id) and its enabled state.
            cut.FindAll("button.btn-edit-trigger-pencil")[0].Click();
            cut.FindAll("input[type=number]")[0].Change("30");
            Click(cut, "Save");
            Assert.Equal(2, automation.Triggers.Length);
            Assert.Equal(30, automation.Triggers[0].IPDetection.MinSecondsOnline);
            Assert.False(automation.Triggers[0].IsEnabled);

            cut.FindAll("button.btn-edit-trigger-pencil")[1].Click();
            // Deletes the AutoPlay trigger and leaves the IP trigger both in memory and on disk.
            Click(cut, "Delete");
            Assert.Equal("10.213.99.1", Assert.Single(automation.Triggers).IPDetection.IP);
            Assert.Single(SavedTriggers(p));
        }

        [Fact]
        public async Task AutoPlayAndOutputConstraintWithNoOutputsKnownLeaveTheOutputUnset()
        {
            // A Core with no outputs.
            var data = Path.Combine(Path.GetTempPath(), "macroon-test-no-outputs.json");
            // Writes a Core data file with every list empty, so the Core reports no outputs. The
            // file path is fixed, so every run writes the same temp file.
            File.WriteAllText(data, """{"outputs":[],"start":[],"tracks":[],"albums":[],"playlists":[],"stations":[]}""");
            await using var p = await TestProgram.Start(automation: Automation, connect: false,
                cores: new[] { new CoreStandInOptions { Address = TestProgram.Address, DataFile = data } });
            Assert.True(await TestProgram.Until(() => TestProgram.Ext?.IsConnected == true, 20000), "not connected");
            await using var ctx = new BunitContext();
            var cut = Render(ctx, p);
            Click(cut, "Add Trigger");
            cut.Find("select[name=sel_type]").Change("TriggerAutoPlay");
            AddConstraint(cut, "sel_constraint_output_online");
            // With no outputs there is nothing to choose. Both the AutoPlay output and the
            // OutputOnline constraint render as "Output =" cells without an output select.
            Assert.DoesNotContain(cut.FindAll("select"), s => s.GetAttribute("name")!.StartsWith("sel_output"));
            Assert.Equal(2, cut.FindAll("td").Count(td => td.TextContent.Contains("Output =")));
        }
    }
}
