/*
 * Calls the extension's public setters and checks that each takes effect and is written to the
 * data folder. A new app port moves the app server without replacing the extension, turning Radio
 * Paradise off saves the disable flag, and Overwrite stores automation bytes that Load then reads.
 * Choosing another core, or restarting, makes a new extension that pairs with the chosen core.
 */
using System.Text;
using Newtonsoft.Json.Linq;

namespace macroon.Tests
{
    public class PublicCallsTests
    {
        /// <summary>
        /// True when a WebSocket connect succeeds within 3 s; the connection is closed straight
        /// away.
        /// </summary>
        private static async Task<bool> Opens(int port)
        {
            try
            {
                await using var app = await AppClient.Connect(port).WaitAsync(TimeSpan.FromSeconds(3));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        [Fact]
        public async Task SetAppPortReopensAppServerAndSettingsAreSaved()
        {
            await using var p = await TestProgram.Start();
            var ext = TestProgram.Ext;
            var newPort = ProgramProcessTests.FreeAppPort();
            var config = Path.Combine(p.Dir, "data", "config.json");

            // The loop checks for a new port only after its 10 s warm-up, then 3 s after the change.
            ext.SetAppPort(newPort.ToString());
            Assert.Equal(newPort, (int)JObject.Parse(File.ReadAllText(config))["app_port"]);
            var moved = false;
            // Counts as moved only once the old port refuses and the new one accepts, polled every
            // 200 ms for up to 15 s.
            for (var end = DateTime.UtcNow.AddSeconds(15); !moved && DateTime.UtcNow < end; await Task.Delay(200))
                moved = !await Opens(TestProgram.AppPort) && await Opens(newPort);
            Assert.True(moved, "app server not moved");
            // The same instance shows that the port change didn't restart the extension.
            Assert.Same(ext, TestProgram.Ext);

            ext.DoRadioParadise = false;
            // Setting the property to false is saved as the inverted flag disable_radio_paradise
            // set to true.
            Assert.True((bool)JObject.Parse(File.ReadAllText(config))["disable_radio_paradise"]);

            var automation = "{\"Macros\":[{\"Id\":\"ow1\",\"Steps\":[{\"Volume\":{\"OutputId\":\"out-living\",\"Value\":44}}]}]}";
            ext.Automation.Overwrite(Encoding.UTF8.GetBytes(automation));
            // The file holds exactly the given bytes; with no Triggers section, Load gives an
            // empty list.
            Assert.Equal(automation, File.ReadAllText(Path.Combine(p.Dir, "data", "automation.json")));
            ext.Automation.Load();
            Assert.Equal("ow1", Assert.Single(ext.Automation.Macros).Id);
            Assert.Empty(ext.Automation.Triggers);
        }

        [Fact]
        public async Task SetSelectedCoreAndRestartStartAgainOnThatCore()
        {
            await using var p = await TestProgram.Start("{\"selected_core_id\":\"core-a\"}", soodAddress: StartTests.TwoCoreSood, cores: StartTests.TwoCores());
            var first = TestProgram.Ext;
            Assert.Equal("core-a", first.SelectedCore.UniqueId);

            first.SetSelectedCore("core-b");
            Assert.True(await TestProgram.Until(() => TestProgram.Ext != first && TestProgram.Ext.IsConnected, 15000), "not restarted");
            var second = TestProgram.Ext;
            Assert.Equal("core-b", second.SelectedCore.UniqueId);
            // core-b saw one pairing, and the old extension has stopped.
            Assert.Single(p.Cores[1].ReceivedTokens);
            Assert.False(first.IsRunning);

            second.Restart();
            Assert.True(await TestProgram.Until(() => TestProgram.Ext != second && TestProgram.Ext.IsConnected, 15000), "not restarted");
            Assert.Equal("core-b", TestProgram.Ext.SelectedCore.UniqueId);
            // The restart pairs core-b a second time, while core-a keeps only its pairing from the
            // first start.
            Assert.Equal(2, p.Cores[1].ReceivedTokens.Count);
            Assert.Single(p.Cores[0].ReceivedTokens);
        }
    }
}
