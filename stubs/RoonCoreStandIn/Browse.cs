// Stand-in for the Roon Core, used only for runs and tests here: the browse service of one
// connection, with a stack of lists per hierarchy (internet_radio, playlists, search).
using Newtonsoft.Json.Linq;

namespace RoonCoreStandIn
{
    internal sealed record BrowseItem(string Title, string Subtitle, string ItemKey, string Hint, string? ImageKey = null);

    internal sealed record BrowseList(string Title, List<BrowseItem> Items);

    // Item keys: "radio:N", "playlist:N", "playlist:N:item", "playlist:N:action:ACTION",
    // "search:artists|albums|tags", "artist:NAME", "tag:NAME", "album:N", "album:N:action:ACTION".
    internal sealed class BrowseSession(CoreStandIn core, CoreData data)
    {
        private static readonly string[] PlaylistActions = { "Play Now", "Shuffle", "Add Next", "Queue", "Start Radio" };
        private static readonly string[] AlbumActions = { "Play Now", "Add Next", "Queue", "Start Radio" };

        private readonly Dictionary<string, List<BrowseList>> stacks = new();
        private string searchInput = "";

        private List<BrowseList> Stack(JObject body, out string hierarchy)
        {
            hierarchy = (string?)body["hierarchy"] ?? "";
            // Any other hierarchy is refused with BadRequest in this stub, unlike the Roon Core,
            // whose browse service also takes hierarchies such as browse, albums, artists, genres,
            // composers and settings.
            if (hierarchy is not ("internet_radio" or "playlists" or "search"))
                throw new BadRequest("unknown hierarchy: " + hierarchy);
            if (!stacks.TryGetValue(hierarchy, out var stack))
                stacks[hierarchy] = stack = new List<BrowseList>();
            if (stack.Count == 0)
                stack.Add(Root(hierarchy));
            return stack;
        }

        private static JObject ListJson(List<BrowseList> stack, int level) => new()
        {
            ["title"] = stack[level].Title,
            ["count"] = stack[level].Items.Count,
            ["level"] = level,
            ["display_offset"] = 0,
        };

        public JObject Browse(JObject body)
        {
            var input = (string?)body["input"];
            if (input != null && (string?)body["hierarchy"] == "search")
            {
                searchInput = input;   // a new search starts from a new root
                stacks.Remove("search");
            }
            var stack = Stack(body, out var hierarchy);
            if ((bool?)body["pop_all"] == true)
            {
                stack.Clear();
                stack.Add(Root(hierarchy));
            }
            int keep = Math.Max(1, stack.Count - Math.Max(0, (int?)body["pop_levels"] ?? 0));
            stack.RemoveRange(keep, stack.Count - keep);
            var key = (string?)body["item_key"];
            if (key != null)
            {
                var list = Open(key);
                if (list == null)
                    return RunAction(key, (string?)body["zone_or_output_id"]);
                stack.Add(list);
            }
            return new JObject { ["action"] = "list", ["list"] = ListJson(stack, stack.Count - 1) };
        }

        public JObject Load(JObject body)
        {
            var stack = Stack(body, out _);
            int level = (int?)body["level"] ?? stack.Count - 1;
            if (level < 0 || level >= stack.Count)
                throw new BadRequest("unknown level: " + level);
            int offset = Math.Max(0, (int?)body["offset"] ?? 0), count = Math.Max(0, (int?)body["count"] ?? 100);
            var items = stack[level].Items.Skip(offset).Take(count).Select(i => new JObject
            {
                ["title"] = i.Title,
                ["subtitle"] = i.Subtitle,
                ["item_key"] = i.ItemKey,
                ["hint"] = i.Hint,
                ["image_key"] = i.ImageKey,
            });
            return new JObject { ["items"] = new JArray(items), ["offset"] = offset, ["list"] = ListJson(stack, level) };
        }

        private BrowseList Root(string hierarchy)
        {
            if (hierarchy == "internet_radio")
                return new("My Live Radio", data.Stations.Select((s, i) => new BrowseItem(s.Title, "", "radio:" + i, "action", s.ImageKey)).ToList());
            if (hierarchy == "playlists")
                return new("Playlists", data.Playlists.Select((p, i) => new BrowseItem(p.Title, p.Tracks.Count + " Tracks", "playlist:" + i, "list")).ToList());
            // A search here offers only artists, albums and, when some match, tags, while a search
            // on the Roon Core also lists other kinds of result, such as tracks.
            var items = new List<BrowseItem> { new("Artists", "", "search:artists", "list"), new("Albums", "", "search:albums", "list") };
            if (MatchingTags().Any())
                items.Add(new BrowseItem("Tags", "", "search:tags", "list"));
            return new("Search: " + searchInput, items);
        }

        private bool Matches(string text) => text.Contains(searchInput, StringComparison.OrdinalIgnoreCase);

        private IEnumerable<string> MatchingTags() => data.Albums.SelectMany(a => a.Tags).Distinct().Where(Matches);

        private List<BrowseItem> Albums(Func<AlbumDef, bool> which) => data.Albums.Select((a, i) => (a, i)).Where(x => which(x.a))
            .Select(x => new BrowseItem(x.a.Title, x.a.Artist, "album:" + x.i, "list", x.a.ImageKey)).ToList();

        private static List<BrowseItem> Actions(string prefix, string[] actions) =>
            actions.Select(a => new BrowseItem(a, "", prefix + ":action:" + a, "action")).ToList();

        // The list an item_key opens, or null when the key names no list (an action).
        private BrowseList? Open(string key)
        {
            var parts = key.Split(':');
            int n = parts.Length > 1 && int.TryParse(parts[1], out var i) ? i : -1;
            var playlist = n >= 0 && n < data.Playlists.Count ? data.Playlists[n] : null;
            return (parts[0], parts.Length) switch
            {
                ("search", _) when key == "search:artists" => new("Artists", data.Albums.Select(a => a.Artist).Distinct().Where(Matches)
                    .Select(a => new BrowseItem(a, "", "artist:" + a, "list")).ToList()),
                ("search", _) when key == "search:albums" => new("Albums", Albums(a => Matches(a.Title))),
                ("search", _) when key == "search:tags" => new("Tags", MatchingTags().Select(t => new BrowseItem(t, "", "tag:" + t, "list")).ToList()),
                ("artist", _) => new(key[7..], Albums(a => a.Artist == key[7..])),
                ("tag", _) => new(key[4..], Albums(a => a.Tags.Contains(key[4..]))),
                ("album", 2) when n >= 0 && n < data.Albums.Count => new(data.Albums[n].Title, Actions(key, AlbumActions)),
                ("playlist", 2) when playlist != null => new(playlist.Title, new() { new(playlist.Title, playlist.Tracks.Count + " Tracks", key + ":item", "action_list") }),
                ("playlist", 3) when playlist != null && parts[2] == "item" => new(playlist.Title, Actions("playlist:" + n, PlaylistActions)),
                _ => null,
            };
        }

        // A station plays at once; a playlist or album action runs on the zone. Without a zone: "none".
        private JObject RunAction(string key, string? zoneOrOutputId)
        {
            var parts = key.Split(':');
            int n = parts.Length > 1 && int.TryParse(parts[1], out var i) ? i : -1;
            string title;
            Action<CoreState, Zone> apply;
            if (parts[0] == "radio" && parts.Length == 2 && n >= 0 && n < data.Stations.Count)
            {
                var station = data.Stations[n];
                title = station.Title;
                apply = (state, zone) => state.ApplyTracks(zone, new[] { CoreState.StationTrack(station) }, "Play Now");
            }
            else if (parts.Length == 4 && parts[2] == "action" && n >= 0
                && (parts[0] == "playlist" ? n < data.Playlists.Count && PlaylistActions.Contains(parts[3])
                    : parts[0] == "album" && n < data.Albums.Count && AlbumActions.Contains(parts[3])))
            {
                var (source, ids) = parts[0] == "playlist" ? (data.Playlists[n].Title, data.Playlists[n].Tracks) : (data.Albums[n].Title, data.Albums[n].Tracks);
                title = source + ": " + parts[3];
                apply = (state, zone) => state.ApplyTracks(zone, ids.Select(id => state.Tracks[id]), parts[3]);
            }
            else
            {
                throw new BadRequest("unknown item_key: " + key);
            }
            if (zoneOrOutputId == null)
                return new JObject { ["action"] = "none" };
            core.Mutate(state => apply(state, state.FindZone(zoneOrOutputId)));
            return new JObject { ["action"] = "message", ["message"] = title };
        }
    }
}
