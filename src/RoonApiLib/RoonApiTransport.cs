/*
 * Keeps a local picture of the Core's zones and queues and sends transport commands, all through
 * RoonApi.SendRequest. SubscribeZones and SubscribeQueue install callbacks that RoonApi runs one
 * at a time on its event task. Each callback applies the Core's Subscribed or Changed answer to
 * the stored state, then calls the caller's handler. Lookups such as ZoneByOutputId read only that
 * stored state, so they return null until the zone subscription has delivered data. Command
 * methods go through request and report true only on a Success answer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace RoonApiLib
{
    /// <summary>
    /// The Core's transport service: zones, outputs and queues kept current from subscriptions,
    /// and the commands that act on them. The types keep the Core's JSON names; what the
    /// extension does not read passes through in the extension data.
    /// </summary>
    public class RoonApiTransport
    {
        /// <summary>
        /// The service name and version are put before every method name, as in
        /// "com.roonlabs.transport:2/control".
        /// </summary>
        private const string SERVICE = "com.roonlabs.transport:2";

        /// <summary>
        /// StringEnumConverter reads and writes these enums as their member names, so the names
        /// must match the Core's strings exactly; EControl.playpause is sent as "playpause".
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum EState { playing, paused, loading, stopped }

        [JsonConverter(typeof(StringEnumConverter))]
        public enum EControl { play, pause, playpause, stop, previous, next }

        [JsonConverter(typeof(StringEnumConverter))]
        public enum EVolumeMode { absolute, relative, relative_step }

        [JsonConverter(typeof(StringEnumConverter))]
        public enum ELoop { loop, loop_one, disabled, next }

        /// <summary>
        /// One zone as the Core sends it; its Outputs drive the output lookups further down.
        /// </summary>
        public class Zone
        {
            [JsonProperty("zone_id")]
            public string ZoneId { get; set; }
            [JsonProperty("display_name")]
            public string DisplayName { get; set; }
            [JsonProperty("outputs")]
            public Output[] Outputs { get; set; }
            [JsonProperty("state")]
            public EState State { get; set; }
            [JsonProperty("is_play_allowed")]
            public bool IsPlayAllowed { get; set; }
            [JsonProperty("queue_time_remaining")]
            public int? QueueTimeRemaining { get; set; }
            [JsonProperty("now_playing")]
            public NowPlaying NowPlaying { get; set; }
            /// <summary>
            /// It has no JsonProperty, so it maps to the JSON key with the same name, "timestamp".
            /// </summary>
            public long? timestamp { get; set; }
            /// <summary>
            /// Fields not declared here land in Extra when read and are written back when the
            /// object is serialized.
            /// </summary>
            [JsonExtensionData]
            public IDictionary<string, JToken> Extra { get; set; }
        }

        public class Output
        {
            [JsonProperty("output_id")]
            public string OutputId { get; set; }
            [JsonProperty("display_name")]
            public string DisplayName { get; set; }
            [JsonProperty("volume")]
            public Volume Volume { get; set; }
            /// <summary>
            /// The ids this output may be grouped with; GroupOutputs uses them to expand "all".
            /// </summary>
            [JsonProperty("can_group_with_output_ids")]
            public string[] CanGroupWithOuputIds { get; set; }
            [JsonProperty("sleep_timer")]
            public SleepTimer SleepTimer { get; set; }
            [JsonExtensionData]
            public IDictionary<string, JToken> Extra { get; set; }
        }

        public class Volume
        {
            [JsonProperty("type")]
            public string Type { get; set; }
            [JsonProperty("min")]
            public float Min { get; set; }
            [JsonProperty("max")]
            public float Max { get; set; }
            [JsonProperty("value")]
            public float Value { get; set; }
            [JsonProperty("step")]
            public float Step { get; set; }
            [JsonExtensionData]
            public IDictionary<string, JToken> Extra { get; set; }
        }

        public class NowPlaying
        {
            /// <summary>
            /// Updated in place by zones_seek_changed entries between full zone changes.
            /// </summary>
            [JsonProperty("seek_position")]
            public int? SeekPosition { get; set; }
            [JsonProperty("image_key")]
            public string ImageKey { get; set; }
            [JsonProperty("one_line")]
            public OneLine OneLine { get; set; }
            [JsonProperty("two_line")]
            public TwoLine TwoLine { get; set; }
            [JsonProperty("three_line")]
            public ThreeLine ThreeLine { get; set; }
            [JsonExtensionData]
            public IDictionary<string, JToken> Extra { get; set; }
        }

        public class OneLine
        {
            [JsonProperty("line1")]
            public string Line1 { get; set; }
        }

        public class TwoLine
        {
            [JsonProperty("line1")]
            public string Line1 { get; set; }
            [JsonProperty("line2")]
            public string Line2 { get; set; }
        }

        public class ThreeLine
        {
            [JsonProperty("line1")]
            public string Line1 { get; set; }
            [JsonProperty("line2")]
            public string Line2 { get; set; }
            [JsonProperty("line3")]
            public string Line3 { get; set; }
        }

        public class QueueItem
        {
            /// <summary>
            /// The id that PlayFromHere takes to start playback at this item.
            /// </summary>
            [JsonProperty("queue_item_id")]
            public long QueueItemId { get; set; }
            [JsonExtensionData]
            public IDictionary<string, JToken> Extra { get; set; }
        }

        public class Queue
        {
            [JsonProperty("items")]
            public QueueItem[] Items { get; set; }
        }

        /// <summary>
        /// The body of a Changed zone answer. Any of its arrays may be missing, and the
        /// subscription callback treats a missing array as empty.
        /// </summary>
        public class ChangedZones
        {
            [JsonProperty("zones_added")]
            public Zone[] ZonesAdded { get; set; }
            [JsonProperty("zones_removed")]
            public string[] ZonesRemoved { get; set; }
            [JsonProperty("zones_changed")]
            public Zone[] ZonesChanged { get; set; }
            [JsonProperty("zones_seek_changed")]
            public ZonesSeekChanged[] ZonesSeekChanged { get; set; }
        }

        public class ZonesSeekChanged
        {
            [JsonProperty("zone_id")]
            public string ZoneId { get; set; }
            [JsonProperty("seek_position")]
            public int? SeekPosition { get; set; }
            [JsonProperty("queue_time_remaining")]
            public int? QueueTimeRemaining { get; set; }
        }

        /// <summary>
        /// Time is the Unix time in ms when the timer is due (0: no timer).
        /// </summary>
        public class SleepTimer
        {
            [JsonProperty("time")]
            public long Time { get; set; }
            [JsonProperty("standby")]
            public bool Standby { get; set; }
            [JsonProperty("fadeout")]
            public bool Fadeout { get; set; }
        }

        /// <summary>
        /// The standby request body, naming one output.
        /// </summary>
        public class RoonStandby
        {
            [JsonProperty("output_id")]
            public string OutputId { get; set; }
        }

        public class RoonPlayFromHere
        {
            [JsonProperty("zone_or_output_id")]
            public string ZoneOrOutputId { get; set; }
            [JsonProperty("queue_item_id")]
            public long QueueItemId { get; set; }
        }

        private readonly RoonApi api;
        /// <summary>
        /// The last known queue for each id given to SubscribeQueue; every update stores a new
        /// array.
        /// </summary>
        private readonly ConcurrentDictionary<string, QueueItem[]> queues = new ConcurrentDictionary<string, QueueItem[]>();

        /// <summary>
        /// Replaced as a whole on each change, so a reader keeps a consistent copy.
        /// </summary>
        public Dictionary<string, Zone> Zones { get; private set; } = new Dictionary<string, Zone>();

        /// <summary>
        /// Rebuilt on every read from one snapshot of Zones, skipping zones without outputs.
        /// </summary>
        public Output[] Outputs => Zones.Values.Where(z => z.Outputs != null).SelectMany(z => z.Outputs).ToArray();

        public RoonApiTransport(RoonApi api)
        {
            this.api = api;
        }

        /// <summary>
        /// Null when no zone holds the output, which includes any time before the first zone data
        /// arrives.
        /// </summary>
        public Zone ZoneByOutputId(string outputId)
        {
            return Zones.Values.FirstOrDefault(z => z.Outputs != null && z.Outputs.Any(o => o.OutputId == outputId));
        }

        public Output OutputByOutputId(string outputId)
        {
            return Outputs.FirstOrDefault(o => o.OutputId == outputId);
        }

        public string DisplayNameByOutputId(string outputId)
        {
            return OutputByOutputId(outputId)?.DisplayName;
        }

        /// <summary>
        /// The state of the zone the output is in, or null when the output is in no known zone.
        /// </summary>
        public EState? OutputPlaybackState(string outputId)
        {
            return ZoneByOutputId(outputId)?.State;
        }

        /// <summary>
        /// Null for a null id, or for an id whose queue has not been received.
        /// </summary>
        public QueueItem[] QueueItemsByZoneId(string zoneId)
        {
            return zoneId != null && queues.TryGetValue(zoneId, out var items) ? items : null;
        }

        /// <summary>
        /// The first answer's zones are reported as added, then each change as the Core sends it.
        /// </summary>
        public async Task<bool> SubscribeZones(int subscriptionKey, Func<ChangedZones, Task> onChanged)
        {
            // Returns true once any first answer arrives, whatever its name, and false without a
            // connection. The callback keeps updating Zones for as long as the Core sends on this
            // subscription.
            var response = await api.SendRequest(SERVICE + "/subscribe_zones", new { subscription_key = subscriptionKey }, msg =>
            {
                var json = msg.Json;
                if (json == null)
                    return Task.CompletedTask;
                ChangedZones changed;
                Dictionary<string, Zone> zones;
                // A Subscribed answer starts from an empty map, so zones from before a resubscribe
                // are not kept.
                if (msg.Name == "Subscribed")
                {
                    changed = new ChangedZones { ZonesAdded = json["zones"]?.ToObject<Zone[]>() ?? new Zone[0] };
                    zones = new Dictionary<string, Zone>();
                }
                else if (msg.Name == "Changed")
                {
                    changed = json.ToObject<ChangedZones>();
                    // Changes are applied to a copy of the current map, and the copy replaces
                    // Zones at the end.
                    zones = new Dictionary<string, Zone>(Zones);
                }
                else
                {
                    return Task.CompletedTask;
                }
                // Removals come first, then added and changed zones overwrite any entry with their
                // id, then seek updates are applied.
                foreach (var zoneId in changed.ZonesRemoved ?? new string[0])
                    zones.Remove(zoneId);
                foreach (var zone in (changed.ZonesAdded ?? new Zone[0]).Concat(changed.ZonesChanged ?? new Zone[0]))
                    zones[zone.ZoneId] = zone;
                foreach (var seek in changed.ZonesSeekChanged ?? new ZonesSeekChanged[0])
                {
                    // Seek entries for unknown zones are skipped. Example: zone_id "z1" with
                    // seek_position 42 and queue_time_remaining 180 sets z1's QueueTimeRemaining
                    // to 180, and sets its NowPlaying seek position to 42 when NowPlaying exists.
                    // The Zone object is changed in place.
                    if (zones.TryGetValue(seek.ZoneId, out var zone))
                    {
                        zone.QueueTimeRemaining = seek.QueueTimeRemaining;
                        if (zone.NowPlaying != null)
                            zone.NowPlaying.SeekPosition = seek.SeekPosition;
                    }
                }
                // Assigned only after every change is applied, so a reader gets either the old map
                // or the new one.
                Zones = zones;
                return onChanged(changed);
            });
            return response != null;
        }

        public async Task<bool> SubscribeQueue(int subscriptionKey, string zoneId, int maxItems, Func<string, Queue, Task> onChanged)
        {
            // zoneId is sent to the Core as zone_or_output_id and also serves as the key in
            // queues, so a caller can subscribe by either kind of id.
            var response = await api.SendRequest(SERVICE + "/subscribe_queue", new { zone_or_output_id = zoneId, max_item_count = maxItems, subscription_key = subscriptionKey }, msg =>
            {
                var json = msg.Json;
                if (json == null)
                    return Task.CompletedTask;
                List<QueueItem> items;
                if (msg.Name == "Subscribed")
                {
                    // Subscribed replaces the stored queue with the full list sent.
                    items = json["items"]?.ToObject<List<QueueItem>>() ?? new List<QueueItem>();
                }
                else if (msg.Name == "Changed")
                {
                    // Changed edits a copy of the stored queue, applying the changes in the order
                    // given.
                    items = (QueueItemsByZoneId(zoneId) ?? new QueueItem[0]).ToList();
                    foreach (var change in json["changes"] ?? new JArray())
                    {
                        // Index and count are clamped to the list, so out-of-range changes shrink
                        // instead of throwing. Example: items a, b, c with remove at index 1,
                        // count 5 removes 2 items, leaving a; an insert of x at index 10 then
                        // lands at index 1, giving a, x. Operations other than remove and insert
                        // are ignored.
                        var index = Math.Min((int?)change["index"] ?? 0, items.Count);
                        if ((string)change["operation"] == "remove")
                            items.RemoveRange(index, Math.Min((int?)change["count"] ?? 0, items.Count - index));
                        else if ((string)change["operation"] == "insert")
                            items.InsertRange(index, change["items"]?.ToObject<QueueItem[]>() ?? new QueueItem[0]);
                    }
                }
                else
                {
                    return Task.CompletedTask;
                }
                // The stored array and the one given to the handler are separate, so the handler's
                // array is not the stored one.
                queues[zoneId] = items.ToArray();
                return onChanged(zoneId, new Queue { Items = items.ToArray() });
            });
            return response != null;
        }

        public Task<bool> Control(string zoneOrOutputId, EControl control, CancellationToken cancellationToken = default)
        {
            // The anonymous type's property names become the JSON keys, so the control travels as
            // "control" with the enum member's name as its value.
            return request("control", new { zone_or_output_id = zoneOrOutputId, control }, cancellationToken);
        }

        public Task<bool> ChangeVolume(string outputId, EVolumeMode how, float value, CancellationToken cancellationToken = default)
        {
            // Example: EVolumeMode.relative_step with value 1 sends "how": "relative_step" and
            // "value": 1.
            return request("change_volume", new { output_id = outputId, how, value }, cancellationToken);
        }

        /// <summary>
        /// Settings left null are not sent and stay as they are.
        /// </summary>
        public Task<bool> ChangeSettings(string zoneOrOutputId, bool? shuffle, bool? autoRadio, ELoop? loop = null)
        {
            // Always uses CancellationToken.None. Null settings are dropped by RoonApi's
            // null-ignoring serializer, so the Core receives only the settings given.
            return request("change_settings", new { zone_or_output_id = zoneOrOutputId, shuffle, auto_radio = autoRadio, loop }, CancellationToken.None);
        }

        public Task<bool> TransferZone(string fromZoneOrOutputId, string toZoneOrOutputId, CancellationToken cancellationToken = default)
        {
            return request("transfer_zone", new { from_zone_or_output_id = fromZoneOrOutputId, to_zone_or_output_id = toZoneOrOutputId }, cancellationToken);
        }

        /// <summary>
        /// "all" stands for every output the first one can group with.
        /// </summary>
        public Task<bool> GroupOutputs(string[] outputIds, CancellationToken cancellationToken = default)
        {
            if (outputIds.Contains("all"))
            {
                // Example: o1 and "all", where o1 can group with o1, o2 and o3, become o1, o2, o3
                // after Distinct. A first output that is not known adds nothing.
                var others = OutputByOutputId(outputIds[0])?.CanGroupWithOuputIds ?? new string[0];
                outputIds = outputIds.Where(id => id != "all").Concat(others).Distinct().ToArray();
            }
            return request("group_outputs", new { output_ids = outputIds }, cancellationToken);
        }

        /// <summary>
        /// With all set, every output of that output's zone leaves the group.
        /// </summary>
        public Task<bool> UngroupOutputs(string outputId, bool all, CancellationToken cancellationToken = default)
        {
            var outputIds = new[] { outputId };
            var zone = ZoneByOutputId(outputId);
            // Without all, or when the output is in no known zone, only the given output is sent.
            if (all && zone != null && zone.Outputs != null)
                outputIds = zone.Outputs.Select(o => o.OutputId).ToArray();
            return request("ungroup_outputs", new { output_ids = outputIds }, cancellationToken);
        }

        public Task<bool> Standby(RoonStandby standby, CancellationToken cancellationToken = default)
        {
            return request("standby", standby, cancellationToken);
        }

        public Task<bool> PlayFromHere(RoonPlayFromHere playFromHere, CancellationToken cancellationToken = default)
        {
            return request("play_from_here", playFromHere, cancellationToken);
        }

        private async Task<bool> request(string method, object body, CancellationToken cancellationToken)
        {
            var response = await api.SendRequest(SERVICE + "/" + method, body, null, cancellationToken);
            // False when there is no connection, when the wait ends with null, or when the Core
            // answers with any name other than Success.
            return response != null && response.Name == "Success";
        }
    }
}
