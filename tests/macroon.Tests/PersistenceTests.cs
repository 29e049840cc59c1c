/*
 * Saves a macro with a volume step, its display name and a disabled trigger through the running
 * extension's Automation. The trigger has an auto-play output and a Monday constraint. The test
 * then restarts the extension and checks that the new instance reads every field back, along with
 * the output-name lookup. Finally it writes malformed contents to data/automation.json and calls
 * Load on the same instance, which must leave macros, triggers and lookups empty each time.
 */
using macroon.automation;

namespace macroon.Tests
{
    public class PersistenceTests
    {
        [Fact]
        public async Task SavedAutomationLoadsAtNextStartAndMalformedLoadsEmpty()
        {
            await using var p = await TestProgram.Start();
            var old = TestProgram.Ext;
            var a = old.Automation;
            a.AddMacro(new Macro { Id = "m-persist", Steps = new[] { new MacroStep { Volume = new MacroStepVolume { OutputId = "out-living", Value = 55 } } } }, true);
            a.SetDisplayNameByMacroId("m-persist", "Evening");
            a.SaveTrigger(new Trigger
            {
                Id = "t-persist",
                MacroId = "m-persist",
                DelaySeconds = 7,
                Enabled = false,
                AutoPlay = new TriggerAutoPlay { OutputId = "out-office" },
                Constraints = new[] { new Constraint { WeekDay = new ConstraintWeekDay { Monday = true } } }
            });
            // The output's display name comes from the Core's zone data; after the restart it has
            // to reappear as an entry of Lookups.
            Assert.Equal("Living Room", a.DisplayNameByOutputId("out-living"));

            old.Restart();
            // Restart puts a new instance in the static Ext, so a different reference that is also
            // connected marks the new start.
            Assert.True(await TestProgram.Until(() => TestProgram.Ext != old && TestProgram.Ext.IsConnected, 15000), "not restarted");
            var b = TestProgram.Ext.Automation;
            var macro = Assert.Single(b.Macros);
            Assert.Equal("m-persist", macro.Id);
            var step = Assert.Single(macro.Steps).Volume;
            // Value is nullable; the int 55 written at save comes back as 55f.
            Assert.Equal(("out-living", 55f), (step.OutputId, step.Value.Value));
            Assert.Equal("Evening", macro.DisplayName);
            var trigger = Assert.Single(b.Triggers);
            Assert.Equal(("t-persist", "m-persist", 7, false, "out-office"), (trigger.Id, trigger.MacroId, trigger.DelaySeconds.Value, trigger.Enabled.Value, trigger.AutoPlay.OutputId));
            Assert.True(Assert.Single(trigger.Constraints).WeekDay.Monday);
            Assert.Contains(b.Lookups, l => l.OutputId == "out-living" && l.DisplayName == "Living Room");

            // A malformed file (bad JSON, another shape, null, null sections) loads as empty.
            var file = Path.Combine(p.Dir, "data", "automation.json");
            foreach (var bad in new[] { "{\"Macros\":[{\"Id\":", "[1,2]", "null", "{\"Macros\":null,\"Triggers\":null}", "" })
            {
                File.WriteAllText(file, bad);
                // Load rereads the file on the running instance, so no restart is needed between
                // the bad contents.
                b.Load();
                Assert.Empty(b.Macros);
                Assert.Empty(b.Triggers);
                Assert.Empty(b.Lookups);
            }
        }
    }
}
