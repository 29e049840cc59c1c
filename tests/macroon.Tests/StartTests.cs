using Newtonsoft.Json.Linq;

namespace macroon.Tests
{
    public class StartTests
    {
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
    }
}
