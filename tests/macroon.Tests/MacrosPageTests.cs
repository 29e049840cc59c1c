/*
 * Renders the Macros page with bUnit over the running program's services and drives it as a user
 * would. Buttons are found by their text, selects and inputs are changed through their names or
 * sizes, and step rows are told apart by their trash icon. Results are checked in the extension's
 * Automation object and in data/automation.json under the test's directory, which Save and Delete
 * write.
 */
using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using roon_extension_macroon.Pages;

namespace macroon.Tests
{
    public class MacrosPageTests
    {
        private static IRenderedComponent<Macros> Render(BunitContext ctx, TestProgram p)
        {
            // The page resolves its services from the running program's provider.
            ctx.Services.AddSingleton(p.Provider);
            // Loose mode answers JavaScript calls that the test has not set up with default values
            // instead of failing the render.
            ctx.JSInterop.Mode = JSRuntimeMode.Loose;
            var cut = ctx.Render<Macros>();
            // The second render comes when the browse of stations and playlists is done.
            cut.WaitForState(() => cut.RenderCount >= 2, TimeSpan.FromSeconds(10));
            // Returns only after the second render; otherwise WaitForState has thrown after 10
            // seconds.
            return cut;
        }

        private static IElement Button(IRenderedComponent<Macros> cut, string text) =>
            cut.FindAll("button").First(b => b.TextContent.Trim() == text);

        private static List<IElement> StepRows(IRenderedComponent<Macros> cut) =>
            cut.FindAll("tr").Where(r => r.QuerySelector("span.oi-trash") != null).ToList();

        private static JObject Saved(TestProgram p) =>
            JObject.Parse(File.ReadAllText(Path.Combine(p.Dir, "data", "automation.json")));

        [Fact]
        public async Task AddsMacroWithEveryStepKind_RefusesInvalidInput_SnapsVolumes()
        {
            await using var p = await TestProgram.Start(automation: """{"Macros":[],"Triggers":[],"Lookups":[]}""");
            await using var ctx = new BunitContext();
            var cut = Render(ctx, p);
            Button(cut, "Add Macro").Click();
            // Skip(1) drops the select's first option before the 18 kinds are counted.
            var kinds = cut.FindAll("select[name=sel_step] option").Select(o => o.GetAttribute("value")).Skip(1).ToList();
            Assert.Equal(18, kinds.Count);
            // Adds every kind once plus a second volume step: 19 rows, with 18 distinct labels
            // because volume appears twice.
            foreach (var kind in kinds.Append("sel_step_volume"))
            {
                cut.Find("select[name=sel_step]").Change(kind);
                cut.Find("span.oi-plus").ParentElement!.Click();
            }
            var rows = StepRows(cut);
            Assert.Equal(19, rows.Count);
            Assert.Equal(18, rows.Select(r => r.QuerySelector("label")!.TextContent).Distinct().Count());

            // Stations, playlists and their actions come from the Core's browse.
            Assert.Equal(new[] { "Radio Paradise Main Mix", "Radio Paradise Mellow Mix", "Jazz FM Stand-in", "BBC World Service Stand-in" },
                cut.FindAll("select[name=sel_radio] option").Select(o => o.TextContent));
            Assert.Equal(new[] { "Sunday Morning", "Workout Mix", "Evening Jazz" }, cut.FindAll("select[name=sel_playlist] option").Select(o => o.TextContent));
            Assert.Equal(new[] { "Play Now", "Shuffle", "Add Next", "Queue" }, cut.FindAll("select[name=sel_action] option").Select(o => o.TextContent));
            // Volume steps offer only outputs with an absolute volume.
            var volumeOutputs = rows[0].QuerySelectorAll("select[name=sel_output] option").Select(o => o.GetAttribute("value")).ToList();
            Assert.Contains("out-kitchen", volumeOutputs);
            Assert.DoesNotContain("out-office", volumeOutputs);

            // Finds the row again on each call, so the element changed comes from the latest
            // render.
            void Set(int row, string selector, string value) => StepRows(cut)[row].QuerySelector(selector)!.Change(value);
            Set(0, "select[name=sel_output]", "out-kitchen");
            Set(0, "input[type=number]", "7");
            Set(18, "select[name=sel_output]", "out-kitchen");
            Set(18, "input[type=number]", "-12.3");
            Set(1, "input[type=number]", "5");
            // The tag step is the one row with a 20-wide text input.
            var tagRow = StepRows(cut).FindIndex(r => r.QuerySelector("input[size='20']") != null);
            Set(tagRow, "input[size='20']", "Chill");
            // A transfer's source set to its destination moves the destination to another output.
            var transferRow = StepRows(cut).FindIndex(r => r.QuerySelector("label")!.TextContent.Contains("Transfer"));
            // The destination the page preselected for the transfer.
            var transferTo = StepRows(cut)[transferRow].QuerySelector("select[name=sel_output_other] option[selected]")!.GetAttribute("value")!;
            Set(transferRow, "select[name=sel_output]", transferTo);

            var ext = TestProgram.Ext;
            Button(cut, "Save").Click();
            // Refused because the macro has no name yet.
            Assert.Empty(ext.Automation.Macros!);
            cut.Find("input[size='40']").Input("Evening");
            Set(tagRow, "input[size='20']", "");
            Button(cut, "Save").Click();
            // Refused again: the macro has a name but an empty tag.
            Assert.Empty(ext.Automation.Macros!);
            Set(tagRow, "input[size='20']", "Chill");
            Set(1, "input[type=number]", "0");
            Button(cut, "Save").Click();
            // Refused once more with a relative volume of 0, and the page stays in Edit Macro.
            Assert.Empty(ext.Automation.Macros!);
            Assert.Contains("Edit Macro", cut.Markup);
            Set(1, "input[type=number]", "5");
            Button(cut, "Save").Click();

            var macro = Assert.Single(ext.Automation.Macros!);
            Assert.Equal("Evening", macro.DisplayName);
            Assert.Equal(19, macro.Steps!.Length);
            // The 7 and -12.3 entered for kitchen come back as 0 and -12.5, brought into that
            // output's range and onto its step.
            Assert.Equal(0f, macro.Steps[0].Volume!.Value);
            Assert.Equal(-12.5f, macro.Steps[18].Volume!.Value);
            Assert.Equal(5f, macro.Steps[1].VolumeRelative!.Value);
            Assert.Equal("Chill", macro.Steps[tagRow].PlayTag!.Tag);
            // The source is the old destination, and the destination has moved to another output.
            Assert.Equal(transferTo, macro.Steps[transferRow].TransferZone!.OutputIdFrom);
            Assert.NotEqual(transferTo, macro.Steps[transferRow].TransferZone!.OutputIdTo);
            var saved = Saved(p);
            Assert.Equal(19, saved["Macros"]![0]!["Steps"]!.Count());
            // The display name is stored in Lookups under the macro's id.
            Assert.Contains(saved["Lookups"]!, l => (string)l["MacroId"] == macro.Id && (string)l["DisplayName"] == "Evening");
            Assert.Contains("Evening", cut.Find("button.btn-macro").TextContent);
        }

        [Fact]
        public async Task ListExpandsAndEditsCancelsDeletesMacro()
        {
            await using var p = await TestProgram.Start(automation: """
                {"Macros":[{"Id":"m1-abc","Steps":[{"Volume":{"OutputId":"out-living","Value":55}},{"Wait":{"DelaySeconds":2}}]}],
                 "Triggers":[{"Id":"t1","MacroId":"m1-abc","Alarm":{"Time":"3:00"}}],"Lookups":[{"MacroId":"m1-abc","DisplayName":"Morning"}]}
                """);
            await using var ctx = new BunitContext();
            var cut = Render(ctx, p);
            var automation = TestProgram.Ext.Automation;
            Assert.Contains("Morning", cut.Find("button.btn-macro").TextContent);
            // The run address appears only once a macro is expanded.
            Assert.DoesNotContain("Run?id=", cut.Markup);

            cut.Find("button.btn-macro").Click();
            var baseUri = ctx.Services.GetRequiredService<NavigationManager>().BaseUri;
            var text = cut.Find("table").TextContent;
            Assert.Contains("m1-abc", text);
            // The run address is built on the page's base URI.
            Assert.Contains(baseUri + "api/v1/Macro/Run?id=m1-abc", text);
            // Step names use non-breaking spaces, and the output id is shown as the output's name.
            Assert.Contains("Set\u00A0Volume", text);
            Assert.Contains("Output = Living Room, Value = 55", text);
            Assert.Contains("DelaySeconds = 2", text);

            cut.Find("button.btn-edit-macro-pencil").Click();
            cut.Find("input[size='40']").Input("Morning 2");
            // Row 1 is the Wait step; its first button deletes it.
            StepRows(cut)[1].QuerySelector("button")!.Click();
            Button(cut, "Save").Click();
            var macro = Assert.Single(automation.Macros!);
            Assert.Equal("Morning 2", macro.DisplayName);
            Assert.Single(macro.Steps!);
            // The deletion reached both memory and the saved file.
            Assert.Single(Saved(p)["Macros"]![0]!["Steps"]!);

            cut.Find("button.btn-edit-macro-pencil").Click();
            cut.Find("input[size='40']").Input("Changed");
            StepRows(cut)[0].QuerySelector("button")!.Click();
            Button(cut, "Cancel").Click();
            // Cancel drops both the new name and the deleted step.
            Assert.Equal("Morning 2", macro.DisplayName);
            Assert.Single(macro.Steps!);
            Assert.Contains("Add Macro", cut.Markup);

            cut.Find("button.btn-edit-macro-pencil").Click();
            Button(cut, "Delete").Click();
            // Delete also removes the macro's trigger t1 and its Lookups entry, in memory and on
            // disk.
            Assert.Empty(automation.Macros!);
            Assert.Empty(automation.Triggers!);
            var saved = Saved(p);
            Assert.Empty(saved["Macros"]!);
            Assert.Empty(saved["Triggers"]!);
            Assert.DoesNotContain(saved["Lookups"]!, l => (string)l["MacroId"] == "m1-abc");
        }
    }
}
