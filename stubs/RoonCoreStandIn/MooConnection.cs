// Stand-in for the Roon Core, used only for runs and tests here: one extension's WebSocket
// connection, speaking MOO (registry, transport, browse and image services; pings to the extension).
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RoonCoreStandIn
{
    internal sealed class QueueSub
    {
        public long RequestId;
        public string? Key;
        public required string ZoneId;
        public int Max, LastCount;
    }

    internal sealed class MooConnection
    {
        private const string Transport = "com.roonlabs.transport:2/";
        private static readonly string[] CoreServices =
            { "com.roonlabs.registry:1", "com.roonlabs.transport:2", "com.roonlabs.browse:1", "com.roonlabs.image:1" };

        private readonly CoreStandIn core;
        private readonly WebSocket socket;
        private readonly BrowseSession browse;
        private readonly Channel<byte[]> outbox = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
        private readonly CancellationTokenSource life = new();
        private long coreRequestId;
        private bool pinging;

        // Both lists are read and changed under core.Gate.
        public readonly List<(long RequestId, string? Key)> ZoneSubs = new();
        public readonly List<QueueSub> QueueSubs = new();

        public MooConnection(CoreStandIn core, WebSocket socket)
        {
            this.core = core;
            this.socket = socket;
            browse = new BrowseSession(core, core.State.Data);
        }

        public void Abort()
        {
            socket.Abort();
            life.Cancel();
        }

        public async Task RunAsync(CancellationToken stopping)
        {
            using var link = stopping.Register(Abort);
            var writer = Task.Run(WriteLoop);
            try
            {
                var buffer = new byte[65536];
                var message = new MemoryStream();
                while (true)
                {
                    var result = await socket.ReceiveAsync(buffer, life.Token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                        continue;
                    Handle(message.ToArray());
                    message.SetLength(0);
                }
            }
            catch (Exception)
            {
                // a lost or dropped connection
            }
            finally
            {
                life.Cancel();
                outbox.Writer.TryComplete();
                await writer;
            }
        }

        private async Task WriteLoop()
        {
            try
            {
                await foreach (var message in outbox.Reader.ReadAllAsync(life.Token))
                    await socket.SendAsync(message, WebSocketMessageType.Binary, true, life.Token);
            }
            catch (Exception)
            {
                socket.Abort();
            }
        }

        public void Send(string verb, string name, long requestId, JObject? body) =>
            Send(verb, name, requestId, body == null ? null : Encoding.UTF8.GetBytes(body.ToString(Formatting.None)), "application/json");

        private void Send(string verb, string name, long requestId, byte[]? body, string contentType)
        {
            var head = $"MOO/1 {verb} {name}\nRequest-Id: {requestId}\n";
            if (body != null)
                head += $"Content-Length: {body.Length}\nContent-Type: {contentType}\n";
            outbox.Writer.TryWrite([.. Encoding.UTF8.GetBytes(head + "\n"), .. body ?? []]);
        }

        private void Handle(byte[] message)
        {
            int split = message.AsSpan().IndexOf("\n\n"u8);
            var lines = Encoding.UTF8.GetString(message, 0, split < 0 ? message.Length : split).Split('\n');
            var first = lines[0].Trim().Split(' ', 3);
            var headers = lines.Skip(1).Where(l => l.Contains(':')).ToDictionary(
                l => l[..l.IndexOf(':')].Trim(), l => l[(l.IndexOf(':') + 1)..].Trim(), StringComparer.OrdinalIgnoreCase);
            // Answers to the Core's own pings, and anything that is no request, are ignored.
            if (first.Length < 3 || first[0] != "MOO/1" || first[1] != "REQUEST" || !long.TryParse(headers.GetValueOrDefault("Request-Id"), out long id))
                return;
            var body = split < 0 ? Array.Empty<byte>() : message[(split + 2)..];
            if (int.TryParse(headers.GetValueOrDefault("Content-Length"), out int length) && length < body.Length)
                body = body[..length];
            try
            {
                Dispatch(first[2], id, body.Length == 0 ? new JObject() : JObject.Parse(Encoding.UTF8.GetString(body)));
            }
            catch (Exception e)
            {
                Send("COMPLETE", "InvalidRequest", id, new JObject { ["message"] = e.Message });
            }
        }

        private static string Str(JObject json, string name) => (string?)json[name] ?? throw new BadRequest(name + " missing");

        private static string[] Ids(JObject json) =>
            (json["output_ids"] as JArray)?.Select(t => (string)t!).ToArray() ?? throw new BadRequest("output_ids missing");

        private void Dispatch(string name, long id, JObject json)
        {
            var s = core.State;
            var key = (string?)json["subscription_key"];
            switch (name)
            {
                case "com.roonlabs.registry:1/info":
                    Send("COMPLETE", "Success", id, CoreInfo());
                    return;
                case "com.roonlabs.registry:1/register":
                    var registered = CoreInfo();
                    registered["token"] = core.Register((string?)json["extension_id"] ?? "", (string?)json["token"]);
                    registered["provided_services"] = new JArray(CoreServices);
                    registered["http_port"] = core.Options.HttpPort;
                    Send("CONTINUE", "Registered", id, registered);
                    if (!pinging)
                        _ = PingLoop();
                    pinging = true;
                    return;
                case Transport + "subscribe_zones":
                    lock (core.Gate)
                    {
                        ZoneSubs.Add((id, key));
                        Send("CONTINUE", "Subscribed", id, new JObject { ["zones"] = new JArray(s.Zones.Select(s.ZoneJson)) });
                    }
                    return;
                case Transport + "subscribe_queue":
                    lock (core.Gate)
                    {
                        var zone = s.FindZone((string?)json["zone_or_output_id"]);
                        var sub = new QueueSub { RequestId = id, Key = key, ZoneId = zone.Id, Max = Math.Max(0, (int?)json["max_item_count"] ?? int.MaxValue) };
                        var items = CoreState.QueueJson(zone, sub.Max);
                        sub.LastCount = items.Count;
                        QueueSubs.Add(sub);
                        Send("CONTINUE", "Subscribed", id, new JObject { ["items"] = items });
                    }
                    return;
                case Transport + "unsubscribe_zones" or Transport + "unsubscribe_queue":
                    lock (core.Gate)
                    {
                        ZoneSubs.RemoveAll(z => name.EndsWith("zones") && z.Key == key);
                        QueueSubs.RemoveAll(q => name.EndsWith("queue") && q.Key == key);
                    }
                    Send("COMPLETE", "Unsubscribed", id, null);
                    return;
                case var _ when name.StartsWith(Transport) && TransportChange(name[Transport.Length..], json) is { } change:
                    core.Mutate(change);
                    Send("COMPLETE", "Success", id, null);   // after the pushes of the change
                    return;
                case "com.roonlabs.browse:1/browse":
                    Send("COMPLETE", "Success", id, browse.Browse(json));
                    return;
                case "com.roonlabs.browse:1/load":
                    Send("COMPLETE", "Success", id, browse.Load(json));
                    return;
                case "com.roonlabs.image:1/get_image":
                    var imageKey = (string?)json["image_key"];
                    if (imageKey == null || !s.ImageKeys.Contains(imageKey))
                        throw new BadRequest("unknown image_key: " + imageKey);
                    // The reply is always a blank gray PNG of the asked size, with each side
                    // clamped to 1 to 2048 and 300 by default. The scale and format of the request
                    // are ignored, unlike Roon's image service, which sends the artwork.
                    int width = Math.Clamp((int?)json["width"] ?? 300, 1, 2048), height = Math.Clamp((int?)json["height"] ?? 300, 1, 2048);
                    Send("COMPLETE", "Success", id, Png.Blank(width, height), "image/png");
                    return;
                default:
                    throw new BadRequest("unknown request: " + name);
            }
        }

        /// <summary>
        /// Only these transport methods change state in this stub. Others, such as seek, mute,
        /// mute_all, pause_all, toggle_standby or get_zones, get InvalidRequest "unknown request",
        /// unlike Roon's transport service, which supports them.
        /// </summary>
        private static Action<CoreState>? TransportChange(string method, JObject json) => method switch
        {
            "control" => st => st.Control(st.FindZone(Str(json, "zone_or_output_id")), Str(json, "control")),
            "change_volume" => st => st.ChangeVolume(st.FindOutput(Str(json, "output_id")), (string?)json["how"],
                (double?)json["value"] ?? throw new BadRequest("value missing")),
            "change_settings" => st => st.ChangeSettings(st.FindZone(Str(json, "zone_or_output_id")), json),
            "transfer_zone" => st => st.Transfer(st.FindZone(Str(json, "from_zone_or_output_id")), st.FindZone(Str(json, "to_zone_or_output_id"))),
            "group_outputs" => st => st.Group(Ids(json)),
            "ungroup_outputs" => st => st.Ungroup(Ids(json)),
            "standby" => st => st.Standby(st.FindOutput(Str(json, "output_id"))),
            "play_from_here" => st => st.PlayFromHere(st.FindZone(Str(json, "zone_or_output_id")),
                (long?)json["queue_item_id"] ?? throw new BadRequest("queue_item_id missing")),
            _ => null,
        };

        private JObject CoreInfo() => new()
        {
            ["core_id"] = core.Options.UniqueId,
            ["display_name"] = core.Options.Name,
            ["display_version"] = CoreStandIn.DisplayVersion,
        };

        // Every 10 s after registering; the extension's answers are ignored.
        private async Task PingLoop()
        {
            try
            {
                while (true)
                {
                    await Task.Delay(TimeSpan.FromSeconds(10), life.Token);
                    Send("REQUEST", "com.roonlabs.ping:1/ping", Interlocked.Increment(ref coreRequestId), null);
                }
            }
            catch (OperationCanceledException)
            {
                // the connection ended
            }
        }
    }
}
