/*
 * Checks how the extension finds and pairs with Cores. The default single core is found and the
 * app server sends its zones, and a dropped connection pairs again with the token saved in
 * data/config.json. A start with no core logs the fact and retries, a failing run is recreated
 * after a pause, and config fields pick one of two cores. TwoCores and TwoCoreSood give the
 * two-core setup that other test classes use too.
 */
using Newtonsoft.Json.Linq;
using RoonCoreStandIn;

namespace macroon.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Separate loopback addresses and HTTP ports let both cores run at once; TwoCoreSood lists
        /// the same two addresses joined by a semicolon.
        /// </summary>
        public static CoreStandInOptions[] TwoCores() => new[]
        {
            new CoreStandInOptions { Address = "127.0.0.2", HttpPort = 9331, UniqueId = "core-a", Name = "Core A" },
            new CoreStandInOptions { Address = "127.0.0.3", HttpPort = 9332, UniqueId = "core-b", Name = "Core B" }
        };

        public const string TwoCoreSood = "127.0.0.2;127.0.0.3";

        public static string SavedToken(TestProgram p, string coreId = "standin-core-1")
        {
            var config = JObject.Parse(File.ReadAllText(Path.Combine(p.Dir, "data", "config.json")));
            // Null when the file has no tokens, or none for that core id.
            return (string)config["tokens"]?[coreId];
        }

        [Fact]
        public async Task FindsCorePairsAndOpensAppServer()
        {
            await using var p = await TestProgram.Start();
            Assert.Equal("standin-core-1", TestProgram.Ext.SelectedCore.UniqueId);
            await using var app = await AppClient.Connect();
            var welcome = await app.Next("welcome");
            Assert.NotNull(welcome);
            Assert.Contains(welcome["zones"]!, z => (string)z["zone_id"] == "z-out-living");
        }

        [Fact]
        public async Task DroppedConnectionPairsAgainAndSavedTokenIsSentOnNextStart()
        {
            await using var p = await TestProgram.Start();
            // The first pairing sends no token, recorded as null.
            Assert.Equal(new string[] { null }, p.Core.ReceivedTokens);
            var token = SavedToken(p);
            Assert.False(string.IsNullOrEmpty(token));

            // A lost connection unpairs (the app server closes) and pairs again with the saved token.
            p.Core.DropConnections();
            Assert.True(await TestProgram.Until(() => !TestProgram.Ext.IsConnected, 5000), "still connected");
            Assert.True(await TestProgram.Until(() => TestProgram.Ext.IsConnected && p.Core.ReceivedTokens.Count == 2, 10000), "not paired again");
            Assert.Equal(token, p.Core.ReceivedTokens[1]);

            // The next start (a new extension with a new RoonApi) reads the token from data/config.json.
            var old = TestProgram.Ext;
            old.Restart();
            Assert.True(await TestProgram.Until(() => TestProgram.Ext != old && TestProgram.Ext.IsConnected, 15000), "not restarted");
            // Null from the first pairing, then the saved token at the reconnect and again at the
            // restart.
            Assert.Equal(new[] { null, token, token }, p.Core.ReceivedTokens);
            Assert.Equal(token, SavedToken(p));
        }

        [Fact]
        public async Task NoCoreFoundIsLoggedAndRetried()
        {
            TestProgram.Log.Clear();
            await using var p = await TestProgram.Start(connect: false, cores: new CoreStandInOptions[0]);
            // Seeing the message a second time after Clear shows that the search was repeated.
            Assert.True(await TestProgram.Until(() => TestProgram.Log.Contains("No core found"), 8000), "no 'No core found'");
            TestProgram.Log.Clear();
            Assert.True(await TestProgram.Until(() => TestProgram.Log.Contains("No core found"), 9000), "not tried again");
            Assert.False(TestProgram.Ext.IsConnected);
        }

        [Fact]
        public async Task RunThatThrowsIsRetriedAfterAPause()
        {
            TestProgram.Log.Clear();
            // An unusable discovery address with no cores makes the run fail, so the log shows the
            // unhandled exception.
            await using var p = await TestProgram.Start(connect: false, soodAddress: "no-such-address", cores: new CoreStandInOptions[0]);
            await Task.Delay(3000);
            // One or two recreations within 3 s shows that the retry waits between attempts.
            Assert.InRange(TestProgram.Log.Count("recreating extension"), 1, 2);
            Assert.True(TestProgram.Log.Contains("unhandled exception"));
        }

        [Theory]
        [InlineData("{\"selected_core_id\":\"core-b\"}")]
        [InlineData("{\"core_name\":\"Core B\"}")]
        [InlineData("{\"core_ip\":\"127.0.0.3\"}")]
        // A filter that matches none of the remaining cores is passed over.
        [InlineData("{\"selected_core_id\":\"gone\",\"core_name\":\"Core B\",\"core_ip\":\"127.0.0.2\"}")]
        public async Task ConfigChoosesAmongCores(string config)
        {
            // In the last row the id matches no core and is passed over, and the name leaves only
            // Core B. The address then matches none of what remains, so Core B is chosen.
            await using var p = await TestProgram.Start(config, soodAddress: TwoCoreSood, cores: TwoCores());
            Assert.Equal(2, TestProgram.Ext.Cores.Count);
            Assert.Equal("core-b", TestProgram.Ext.SelectedCore.UniqueId);
            Assert.Single(p.Cores[1].ReceivedTokens);
            // Only the chosen core was paired; core A never received a token.
            Assert.Empty(p.Cores[0].ReceivedTokens);
        }
    }
}
