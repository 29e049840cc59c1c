// Stand-in for the Radio Paradise now-playing API, used only for runs and tests here: made-up
// songs per channel that rotate every TrackSeconds, and placeholder covers.
using Newtonsoft.Json.Linq;

namespace RoonCoreStandIn
{
    /// <summary>
    /// Handle picks a channel's song from the Unix time: at 1000 s, 1000 / 30 = 33 and 33 % 3 = 0
    /// give the first song, with time 30 - 10 = 20 seconds left; a bad chan gets 400 and other
    /// paths 404.
    /// </summary>
    internal sealed class RadioParadiseStandIn(string baseUrl)
    {
        public const int TrackSeconds = 30;

        // Per channel (0 main, 1 mellow, 2 rock, 3 world): songs of artist|title|album|year.
        private static readonly string[][][] Songs = new[]
        {
            "Paper Lanterns|Open Road|Long Way Round|2019;The Vanes|Weathervane|North Wind|2004;Clara Moss|Silver Line|Tidewater|2022",
            "Soft Harbor|Still Water|Calm Seas|2015;June Lake|Evening Glow|Quiet Days|2011;Nils Grey|Feather|Slow Light|2020",
            "Hollow Kings|Burn Bright|Static Crown|1998;Red Canyon|Gravel|Dust & Chrome|2007;The Amps|Overdrive|Loud Enough|2013",
            "Banda Sol|Mar Azul|Costa|2016;Kofi Mensah|Harmattan|Savanna Nights|2009;Lena Ivanova|Steppe Song|Far East Wind|2021",
        }.Select(channel => channel.Split(';').Select(song => song.Split('|')).ToArray()).ToArray();

        public async Task Handle(HttpContext context)
        {
            var path = context.Request.Path.Value ?? "";
            if (path == "/api/now_playing")
            {
                if (!int.TryParse(context.Request.Query["chan"], out int chan) || chan < 0 || chan >= Songs.Length)
                {
                    context.Response.StatusCode = 400;
                    return;
                }
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                int index = (int)(now / TrackSeconds % Songs[chan].Length);
                var song = Songs[chan][index];
                var body = new JObject
                {
                    ["time"] = TrackSeconds - now % TrackSeconds,
                    ["artist"] = song[0],
                    ["title"] = song[1],
                    ["album"] = song[2],
                    ["year"] = song[3],
                    ["cover"] = $"{baseUrl}/covers/rp{chan}-{index}.png",
                };
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(body.ToString());
            }
            else if (path.StartsWith("/covers/") && path.EndsWith(".png"))
            {
                context.Response.ContentType = "image/png";
                await context.Response.Body.WriteAsync(Png.Blank(120, 120));
            }
            else
            {
                context.Response.StatusCode = 404;
            }
        }
    }
}
