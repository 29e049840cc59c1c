// Stand-in for the Roon Core, used only for runs and tests here: the outputs, zones, queues and
// library that it keeps, and the transport commands that change them.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace RoonCoreStandIn
{
    // The data file (core-data.json), read with snake_case names.
    internal sealed class CoreData
    {
        public List<OutputDef> Outputs = new();
        public List<StartDef> Start = new();
        public List<Track> Tracks = new();
        public List<AlbumDef> Albums = new();
        public List<PlaylistDef> Playlists = new();
        public List<StationDef> Stations = new();
    }

    internal sealed record VolumeDef(string Type, double Min, double Max, double Step, double Value);   // incremental: Type only

    internal sealed record OutputDef(string OutputId, string DisplayName, VolumeDef Volume);

    internal sealed record StartDef(string OutputId, string State, List<string> Queue, int Current, int Seek);

    internal sealed record AlbumDef(string Title, string Artist, string ImageKey, List<string> Tags, List<string> Tracks);

    internal sealed record PlaylistDef(string Title, List<string> Tracks);

    internal sealed record StationDef(string Title, string ImageKey);

    // A track of the library, or a radio station (Length null: a live item).
    internal sealed record Track(string Id, string Title, string Artist, string Album, int? Length, string ImageKey);

    internal sealed class Output
    {
        public required OutputDef Def;
        public double Value;
        public bool Standby, Online = true;
        public string Id => Def.OutputId;
    }

    internal sealed record QueueItem(long Id, Track Track);

    internal sealed class Zone
    {
        public required string Id;
        public List<Output> Outputs = new();
        public string State = "stopped";
        public List<QueueItem> Queue = new();
        public int Current, Seek;
        public bool Shuffle, AutoRadio;
        public string Loop = "disabled";
        public QueueItem? Now => Current < Queue.Count ? Queue[Current] : null;
    }

    // A request that names an unknown zone, output or item: answered InvalidRequest {message}.
    internal sealed class BadRequest(string message) : Exception(message);

    internal sealed class CoreState
    {
        public readonly CoreData Data;
        public readonly Dictionary<string, Track> Tracks;
        public readonly HashSet<string> ImageKeys;
        public readonly List<Output> Outputs = new();
        public readonly List<Zone> Zones = new();
        private readonly Dictionary<string, Zone> parked = new();   // the zones of outputs gone offline
        private long nextQueueItemId = 1001;

        public CoreState(string dataFile)
        {
            var resolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() };
            Data = JsonConvert.DeserializeObject<CoreData>(File.ReadAllText(dataFile), new JsonSerializerSettings { ContractResolver = resolver })
                ?? throw new InvalidDataException("empty data file " + dataFile);
            Tracks = Data.Tracks.ToDictionary(t => t.Id);
            ImageKeys = Data.Tracks.Select(t => t.ImageKey).Concat(Data.Albums.Select(a => a.ImageKey))
                .Concat(Data.Stations.Select(s => s.ImageKey)).ToHashSet();
            foreach (var def in Data.Outputs)
            {
                var output = new Output { Def = def, Value = def.Volume.Value };
                Outputs.Add(output);
                Zones.Add(new Zone { Id = "z-" + def.OutputId, Outputs = { output } });
            }
            foreach (var start in Data.Start)
            {
                var zone = FindZone(start.OutputId);
                (zone.Queue, zone.Current, zone.Seek) = (NewItems(start.Queue.Select(id => Tracks[id])), start.Current, start.Seek);
                zone.State = zone.Now == null ? "stopped" : start.State;
            }
        }

        public List<QueueItem> NewItems(IEnumerable<Track> tracks) => tracks.Select(t => new QueueItem(nextQueueItemId++, t)).ToList();

        public Output FindOutput(string? outputId, bool onlineOnly = true) =>
            Outputs.FirstOrDefault(o => o.Id == outputId && (o.Online || !onlineOnly)) ?? throw new BadRequest("unknown output: " + outputId);

        public Zone ZoneOf(Output output) => Zones.First(z => z.Outputs.Contains(output));

        // A zone id, or the id of an output in that zone.
        public Zone FindZone(string? zoneOrOutputId) =>
            Zones.FirstOrDefault(z => z.Id == zoneOrOutputId || z.Outputs.Any(o => o.Id == zoneOrOutputId))
            ?? throw new BadRequest("unknown zone or output: " + zoneOrOutputId);

        private string NewZoneId(string outputId)
        {
            var id = "z-" + outputId;
            for (int n = 2; Zones.Any(z => z.Id == id); n++)
                id = "z-" + outputId + "-" + n;
            return id;
        }

        private static void Play(Zone zone)
        {
            if (zone.Now == null)
                return;
            zone.State = "playing";
            zone.Outputs.ForEach(o => o.Standby = false);
        }

        public void Control(Zone zone, string control)
        {
            if (control is not ("play" or "pause" or "playpause" or "stop" or "next" or "previous"))
                throw new BadRequest("unknown control: " + control);
            if (control is "pause" or "playpause" && zone.State == "playing")
                zone.State = "paused";
            else if (control is "play" or "playpause")
                Play(zone);
            else if (control == "stop" || (control == "next" && zone.Current + 1 >= zone.Queue.Count))
                (zone.State, zone.Seek) = ("stopped", 0);
            else if (control is "next" or "previous")
                (zone.Current, zone.Seek) = (Math.Max(0, zone.Current + (control == "next" ? 1 : -1)), 0);
        }

        public void ChangeVolume(Output output, string? how, double value)
        {
            var v = output.Def.Volume;
            // An incremental output ignores every volume change in this stub. In Roon, an
            // incremental volume is stepped up and down with relative_step.
            if (v.Type == "incremental")
                return;
            double target = how switch
            {
                "absolute" => value,
                "relative" => output.Value + value,
                "relative_step" => output.Value + value * v.Step,
                _ => throw new BadRequest("unknown how: " + how),
            };
            output.Value = Math.Clamp(target, v.Min, v.Max);
        }

        public void ChangeSettings(Zone zone, JObject body)
        {
            // Turning shuffle on or off only sets the flag in this stub: the queue keeps its
            // order. In Roon, shuffle changes the order in which the queue plays.
            if (body["shuffle"]?.Type == JTokenType.Boolean)
                zone.Shuffle = (bool)body["shuffle"]!;
            if (body["auto_radio"]?.Type == JTokenType.Boolean)
                zone.AutoRadio = (bool)body["auto_radio"]!;
            var loop = (string?)body["loop"];
            if (loop == "next")
                loop = zone.Loop == "disabled" ? "loop" : zone.Loop == "loop" ? "loop_one" : "disabled";
            if (loop != null)
                zone.Loop = loop is "loop" or "loop_one" or "disabled" ? loop : throw new BadRequest("unknown loop: " + loop);
        }

        public void Transfer(Zone from, Zone to)
        {
            if (from == to)
                return;
            (to.Queue, to.Current, to.Seek, to.State) = (from.Queue, from.Current, from.Seek, from.State);
            (from.Queue, from.Current, from.Seek, from.State) = (new List<QueueItem>(), 0, 0, "stopped");
            if (to.State == "playing")
                Play(to);
        }

        public void Group(IReadOnlyList<string> outputIds)
        {
            var outputs = outputIds.Select(id => FindOutput(id)).ToList();
            if (outputs.Count == 0)
                throw new BadRequest("no output_ids");
            var target = ZoneOf(outputs[0]);
            foreach (var output in outputs.Skip(1))
            {
                var zone = ZoneOf(output);
                if (zone == target)
                    continue;
                zone.Outputs.Remove(output);
                target.Outputs.Add(output);
                if (zone.Outputs.Count == 0)
                    Zones.Remove(zone);
            }
        }

        public void Ungroup(IReadOnlyList<string> outputIds)
        {
            foreach (var output in outputIds.Select(id => FindOutput(id)).ToList())
            {
                var zone = ZoneOf(output);
                if (zone.Outputs.Count < 2)
                    continue;
                if (zone.Id == "z-" + output.Id)
                {
                    // The output keeps its own zone (and its queue); the others leave together.
                    var rest = zone.Outputs.Where(o => o != output).ToList();
                    zone.Outputs = new List<Output> { output };
                    Zones.Add(new Zone { Id = NewZoneId(rest[0].Id), Outputs = rest });
                }
                else
                {
                    zone.Outputs.Remove(output);
                    Zones.Add(new Zone { Id = NewZoneId(output.Id), Outputs = { output } });
                }
            }
        }

        public void Standby(Output output)
        {
            Control(ZoneOf(output), "stop");
            output.Standby = true;
        }

        public void PlayFromHere(Zone zone, long queueItemId)
        {
            int index = zone.Queue.FindIndex(i => i.Id == queueItemId);
            if (index < 0)
                throw new BadRequest("unknown queue_item_id: " + queueItemId);
            (zone.Current, zone.Seek) = (index, 0);
            Play(zone);
        }

        // Offline: the output leaves its zone (a zone left empty goes away, kept aside with its
        // queue). Online: the output comes back in its own zone (the kept one when its id is free).
        public void SetOnline(string outputId, bool online)
        {
            var output = FindOutput(outputId, false);
            if (output.Online == online)
                return;
            output.Online = online;
            output.Standby = false;
            if (!online)
            {
                var zone = ZoneOf(output);
                zone.Outputs.Remove(output);
                if (zone.Outputs.Count > 0)
                    return;
                Zones.Remove(zone);
                (zone.State, parked[output.Id]) = ("stopped", zone);
            }
            else if (parked.Remove(output.Id, out var old) && Zones.All(z => z.Id != old.Id))
            {
                old.Outputs = new List<Output> { output };
                Zones.Add(old);
            }
            else
            {
                Zones.Add(new Zone { Id = NewZoneId(output.Id), Outputs = { output } });
            }
        }

        // One second of playback in every playing zone; at a track's end the next item plays.
        public void Tick()
        {
            foreach (var zone in Zones.Where(z => z.State == "playing" && z.Now != null))
            {
                if (++zone.Seek < (zone.Now!.Track.Length ?? int.MaxValue))
                    continue;
                zone.Seek = 0;
                if (zone.Loop == "loop_one")
                    continue;
                // With auto_radio on, a queue that runs out still stops in this stub. In Roon,
                // Roon Radio goes on with similar music.
                if (zone.Current + 1 < zone.Queue.Count)
                    zone.Current++;
                else if (zone.Loop == "loop")
                    zone.Current = 0;
                else
                    zone.State = "stopped";
            }
        }

        // A browse action on a zone: "Play Now", "Shuffle", "Add Next", "Queue" or "Start Radio".
        public void ApplyTracks(Zone zone, IEnumerable<Track> tracks, string action)
        {
            var items = NewItems(tracks);
            if (action == "Add Next")
                zone.Queue.InsertRange(zone.Queue.Count == 0 ? 0 : zone.Current + 1, items);
            if (action == "Queue")
                zone.Queue.AddRange(items);
            if (action is "Add Next" or "Queue")
                return;
            if (action == "Shuffle")
                (items, zone.Shuffle) = (items.OrderBy(_ => Random.Shared.Next()).ToList(), true);
            if (action == "Start Radio")
                zone.AutoRadio = true;
            (zone.Queue, zone.Current, zone.Seek) = (items, 0, 0);
            Play(zone);
        }

        public static Track StationTrack(StationDef station) => new("station", station.Title, "", "", null, station.ImageKey);

        private static JValue Num(double d) => d == Math.Floor(d) ? new JValue((long)d) : new JValue(d);

        // image_key, one_line, two_line, three_line and (not for a live item) length.
        private static JObject Lines(Track t)
        {
            bool live = t.Length == null;
            var o = new JObject
            {
                ["image_key"] = t.ImageKey,
                ["one_line"] = new JObject { ["line1"] = t.Title },
                ["two_line"] = new JObject { ["line1"] = live ? "Live" : t.Title, ["line2"] = live ? t.Title : t.Artist },
                ["three_line"] = new JObject
                {
                    ["line1"] = live ? "Live" : t.Title,
                    ["line2"] = live ? t.Title : t.Artist,
                    ["line3"] = live ? "" : t.Album,
                },
            };
            if (!live)
                o["length"] = t.Length;
            return o;
        }

        public static JArray QueueJson(Zone? zone, int max = int.MaxValue)
        {
            return new JArray((zone?.Queue ?? new List<QueueItem>()).Take(max).Select(item =>
            {
                var o = new JObject { ["queue_item_id"] = item.Id };
                o.Merge(Lines(item.Track));
                return o;
            }));
        }

        private JObject OutputJson(Output output, Zone zone)
        {
            var v = output.Def.Volume;
            var volume = new JObject { ["type"] = v.Type };
            if (v.Type != "incremental")
                (volume["min"], volume["max"], volume["value"], volume["step"]) = (Num(v.Min), Num(v.Max), Num(output.Value), Num(v.Step));
            // is_muted is always false in this stub, which has no mute. Roon reports each output's
            // mute state here.
            volume["is_muted"] = false;
            return new JObject
            {
                ["output_id"] = output.Id,
                ["zone_id"] = zone.Id,
                ["display_name"] = output.Def.DisplayName,
                ["state"] = output.Standby ? "standby" : zone.State,
                ["can_group_with_output_ids"] = new JArray(Outputs.Where(o => o != output).Select(o => o.Id)),
                ["volume"] = volume,
            };
        }

        public JObject ZoneJson(Zone zone)
        {
            var now = zone.Now;
            int remaining = zone.Queue.Skip(zone.Current).Sum(i => i.Track.Length ?? 0) - (now == null ? 0 : zone.Seek);
            var o = new JObject
            {
                ["zone_id"] = zone.Id,
                ["display_name"] = string.Join(" + ", zone.Outputs.Select(x => x.Def.DisplayName)),
                ["outputs"] = new JArray(zone.Outputs.Select(x => OutputJson(x, zone))),
                ["state"] = zone.State,
                ["is_play_allowed"] = now != null && zone.State != "playing",
                ["is_pause_allowed"] = zone.State == "playing",
                ["is_next_allowed"] = zone.Current + 1 < zone.Queue.Count,
                ["is_previous_allowed"] = now != null && zone.Current > 0,
                ["is_seek_allowed"] = now?.Track.Length != null,
                ["queue_items_remaining"] = Math.Max(0, zone.Queue.Count - zone.Current),
                ["queue_time_remaining"] = Math.Max(0, remaining),
                ["settings"] = new JObject { ["loop"] = zone.Loop, ["shuffle"] = zone.Shuffle, ["auto_radio"] = zone.AutoRadio },
            };
            if (now != null)
            {
                var np = Lines(now.Track);
                np["seek_position"] = zone.Seek;
                o["now_playing"] = np;
            }
            return o;
        }
    }
}
