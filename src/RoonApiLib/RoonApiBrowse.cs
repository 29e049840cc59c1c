/*
 * Wraps the Core's browse and load requests over RoonApi.SendRequest and maps their JSON answers
 * onto the classes below. A call returns a result only when the Core answers Success; no
 * connection, an error name or an empty body give null. BrowseAndLoad chains the two, passing the
 * list size and level from the browse answer into a single load.
 */
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace RoonApiLib
{
    /// <summary>
    /// The Core's browse service: browse moves through a hierarchy (or runs an action on a zone),
    /// load reads the items of the list browse arrived at.
    /// </summary>
    public class RoonApiBrowse
    {
        private const string SERVICE = "com.roonlabs.browse:1";

        /// <summary>
        /// The request body for browse. Properties left null, PopAll included, are dropped by
        /// RoonApi's null-ignoring serializer, so only the fields that are set reach the Core.
        /// </summary>
        public class BrowseOptions
        {
            [JsonProperty("hierarchy")]
            public string Hierarchy { get; set; }
            [JsonProperty("item_key")]
            public string ItemKey { get; set; }
            [JsonProperty("input")]
            public string Input { get; set; }
            [JsonProperty("zone_or_output_id")]
            public string ZoneOrOutputId { get; set; }
            [JsonProperty("pop_all")]
            public bool? PopAll { get; set; }
        }

        /// <summary>
        /// Count and Level describe the list a browse arrived at, and BrowseAndLoad passes both
        /// back in its load request.
        /// </summary>
        public class List
        {
            [JsonProperty("title")]
            public string Title { get; set; }
            [JsonProperty("count")]
            public int Count { get; set; }
            [JsonProperty("level")]
            public int Level { get; set; }
        }

        /// <summary>
        /// BrowseAndLoad treats only Action "list" that comes with a List as something to load.
        /// </summary>
        public class BrowseResult
        {
            [JsonProperty("action")]
            public string Action { get; set; }
            [JsonProperty("list")]
            public List List { get; set; }
            [JsonProperty("message")]
            public string Message { get; set; }
        }

        public class Item
        {
            [JsonProperty("title")]
            public string Title { get; set; }
            [JsonProperty("subtitle")]
            public string Subtitle { get; set; }
            [JsonProperty("item_key")]
            public string ItemKey { get; set; }
            [JsonProperty("hint")]
            public string Hint { get; set; }
            [JsonProperty("image_key")]
            public string ImageKey { get; set; }
        }

        /// <summary>
        /// Offset is the position of the first returned item in the list.
        /// </summary>
        public class LoadResult
        {
            [JsonProperty("items")]
            public Item[] Items { get; set; }
            [JsonProperty("offset")]
            public int Offset { get; set; }
            [JsonProperty("list")]
            public List List { get; set; }
        }

        private readonly RoonApi api;

        public RoonApiBrowse(RoonApi api)
        {
            this.api = api;
        }

        public async Task<BrowseResult> Browse(BrowseOptions options, CancellationToken cancellationToken = default)
        {
            var response = await api.SendRequest(SERVICE + "/browse", options, null, cancellationToken);
            // ToObject leaves out JSON fields that are not declared in the class.
            return response?.Name == "Success" ? response.Json?.ToObject<BrowseResult>() : null;
        }

        /// <summary>
        /// Browses, and when the answer is a list, loads all of its items; null otherwise.
        /// </summary>
        public async Task<LoadResult> BrowseAndLoad(BrowseOptions options, CancellationToken cancellationToken = default)
        {
            var result = await Browse(options, cancellationToken);
            if (result == null || result.Action != "list" || result.List == null)
                return null;
            // Loads from offset 0 as many items as the list holds, in the same hierarchy. Example:
            // a list with count 120 at level 2 sends offset 0, count 120, level 2.
            var load = new { hierarchy = options.Hierarchy, offset = 0, count = result.List.Count, level = result.List.Level };
            var response = await api.SendRequest(SERVICE + "/load", load, null, cancellationToken);
            return response?.Name == "Success" ? response.Json?.ToObject<LoadResult>() : null;
        }
    }
}
