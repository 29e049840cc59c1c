/*
 * Detects whether a Roon zone is playing a given Radio Paradise channel by searching its
 * now-playing text. It also polls the channel's now-playing URL to rewrite the zone's display
 * lines and image key with the current track. Check decides when to poll, and requestNowPlaying
 * fetches the JSON and the cover bytes into nowPlaying. ApplyTo rewrites a zone from that data,
 * and GetImage serves the stored cover for keys that begin with ImageKeyPrefix. The next poll time
 * comes from the response's time field, and a requesting flag stops a new poll while one is still
 * awaiting.
 */
using Newtonsoft.Json;
using static RoonApiLib.RoonApiTransport;

namespace macroon
{
    public class RadioParadise
    {
        private bool requesting = false;

        private rpNowPlaying? nowPlaying = null;
        private DateTime? nextRequest = null;
        private DateTime? lastRequest = null;

        private string? origImageKey = null;

        public string Channel { get; }

        public string Title { get; }

        public string Url { get; }

        public string ImageKeyPrefix { get; }

        public ILogger? Logger { get; set; }

        public RadioParadise(string channel, string title, string url, string imageKeyPrefix)
        {
            Channel = channel;
            Title = title;
            Url = url;
            ImageKeyPrefix = imageKeyPrefix;
        }

        /// <summary>
        /// Only the line is lowercased, so Channel must be lowercase to match. A line matches
        /// either with "radio paradise" and the channel anywhere in it, or with "rp " followed by
        /// the channel. Example: "Radio Paradise Mellow Mix" with Channel "mellow" gives true.
        /// </summary>
        private bool isLineRadioParadise(string? line)
        {
            if (line != null)
            {
                line = line.ToLower();

                if ((line.IndexOf("radio paradise") >= 0 && line.IndexOf(Channel) >= 0) ||
                    line.IndexOf("rp " + Channel) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Every line of the one-, two- and three-line variants is tested, and a match in any of
        /// them is enough; a zone with no NowPlaying gives false.
        /// </summary>
        public bool IsPlaying(Zone zone)
        {
            if (zone.NowPlaying != null)
            {
                var np = zone.NowPlaying;

                if (np.OneLine != null &&
                    isLineRadioParadise(np.OneLine.Line1))
                {
                    return true;
                }

                if (np.TwoLine != null)
                {
                    if (isLineRadioParadise(np.TwoLine.Line1) ||
                        isLineRadioParadise(np.TwoLine.Line2))
                    {
                        return true;
                    }
                }

                if (np.ThreeLine != null)
                {
                    if (isLineRadioParadise(np.ThreeLine.Line1) ||
                        isLineRadioParadise(np.ThreeLine.Line2) ||
                        isLineRadioParadise(np.ThreeLine.Line3))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public bool ApplyTo(Zone zone)
        {
            if (!IsPlaying(zone))
                return false;

            // Read once into a local so the null check and every use below see the same object,
            // even if a poll replaces the field.
            var np = nowPlaying;
            if (np == null)
                return false;

            // The channel Title is appended after a newline to the last line of each variant.
            // Example: a track "Song" on Title "RP Main" gives "Song\nRP Main".
            zone.NowPlaying.OneLine.Line1 = np.title + "\n" + Title;

            zone.NowPlaying.TwoLine.Line1 = np.title;
            zone.NowPlaying.TwoLine.Line2 = np.artist + "\n" + Title;

            zone.NowPlaying.ThreeLine.Line1 = np.title;
            zone.NowPlaying.ThreeLine.Line2 = np.artist;
            zone.NowPlaying.ThreeLine.Line3 = np.album + " (" + np.year + ")\n" + Title;

            // The zone's own key is remembered only while it is not already a prefixed one, so
            // repeated calls keep the real original.
            if (!zone.NowPlaying.ImageKey.StartsWith(ImageKeyPrefix))
                origImageKey = zone.NowPlaying.ImageKey;

            // The new key is the prefix plus the cover URL. GetImage recognises it by the prefix
            // alone, and the key is left as is when the cover download failed.
            if (np.image != null)
                zone.NowPlaying.ImageKey = ImageKeyPrefix + np.cover;

            return true;
        }

        /// <summary>
        /// Returns the remembered original key with the stored bytes, not the requested key. It
        /// returns (null, null) when the key lacks the prefix or no cover was fetched.
        /// </summary>
        public (string? imageKey, byte[]? image) GetImage(MsgIn msgIn)
        {
            if (msgIn.image_key != null && msgIn.image_key.StartsWith(ImageKeyPrefix))
            {
                var np = nowPlaying;
                if (np != null && np.image != null)
                {
                    return (origImageKey, np.image);
                }
            }

            return (null, null);
        }

        public async Task<bool> Check()
        {
            if (requesting)
                return false;

            var check = false;

            // Polls at once on the first call and after a failed request, because a failure sets
            // nowPlaying back to null.
            if (nowPlaying == null || lastRequest == null)
            {
                check = true;
            }
            else if (nextRequest != null)
            {
                var now = DateTime.UtcNow;
                if (now >= nextRequest.Value &&
                    now >= lastRequest.Value.AddSeconds(3)) // workaround for bug in cover url (e.g. 49411 instead of 49411.jpg)
                {
                    check = true;
                }
            }

            if (!check)
                return false;

            // requestNowPlaying catches its own exceptions, so the flag is always reset.
            requesting = true;
            await requestNowPlaying();
            requesting = false;

            return true;
        }

        private async Task requestNowPlaying()
        {
            var now = DateTime.UtcNow;
            // Set before the request, so a failed request still counts toward the three-second
            // gap.
            lastRequest = now;

            try
            {
                using (var httpClient = new HttpClient())
                {
                    var response = await httpClient.GetAsync(Url);
                    response.EnsureSuccessStatusCode();
                    var result = await response.Content.ReadAsStringAsync();

                    Logger?.LogInformation("result = " + result);

                    var np = JsonConvert.DeserializeObject<rpNowPlaying>(result);
                    // A missing time is treated as a failure, and the outer catch clears
                    // nowPlaying.
                    if (np == null || np.time == null)
                        throw new InvalidOperationException("unexpected result: " + result);

                    // Stored before the cover is fetched, so a failed cover download leaves the
                    // track text with image null.
                    nowPlaying = np;
                    // Measured from the start of the request. Example: time 37 at 12:00:00 gives a
                    // next poll no earlier than 12:00:39.
                    nextRequest = now.AddSeconds(np.time.Value + 2);

                    try
                    {
                        var imageResponse = await httpClient.GetAsync(np.cover);
                        imageResponse.EnsureSuccessStatusCode();
                        var image = await imageResponse.Content.ReadAsByteArrayAsync();
                        Logger?.LogInformation($"image.Length = { image.Length }");

                        np.image = image;
                    }
                    catch (Exception ex)
                    {
                        Logger?.LogError(ex, "");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, "");
                nowPlaying = null;
            }
        }

        private class rpNowPlaying
        {
            public int? time { get; set; } // "37"
            public string? artist { get; set; } // "Bill Monroe And His Blue Grass Boys"
            public string? title { get; set; } // "Muleskinner Blues Revisited (New Version)"
            public string? album { get; set; } // "Alison Krauss & Union Station - Live 20 Years (2004-2024) - Disc 2"
            public string? year { get; set; } // "2024"
            public string? cover { get; set; } // "https://img.radioparadise.com/covers/l/B00000C080.jpg"
            public string? cover_med { get; set; } // "https://img.radioparadise.com/covers/m/B00000C080.jpg"
            public string? cover_small { get; set; } // "https://img.radioparadise.com/covers/s/B00000C080.jpg"

            /// <summary>
            /// Not part of the JSON response; filled in after the cover download succeeds.
            /// </summary>
            public byte[]? image { get; set; }
        }
    }
}
