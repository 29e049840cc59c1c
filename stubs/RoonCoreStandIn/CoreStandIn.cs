// Stand-in for the Roon Core, used only for runs and tests here: SOOD discovery on UDP, the
// WebSocket API on HTTP, the playback clock, and the pushes of every change to the subscribers.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RoonCoreStandIn
{
    public class CoreStandInOptions
    {
        public string Address { get; set; } = "127.0.0.1";   // loopback address to bind SOOD (UDP) and HTTP on
        public int SoodPort { get; set; } = 9003;
        public int HttpPort { get; set; } = 9330;
        public string UniqueId { get; set; } = "standin-core-1";
        public string Name { get; set; } = "Stand-in Core";
        public string? DataFile { get; set; }                 // default: core-data.json beside the assembly
        public int RadioParadisePort { get; set; } = 0;       // >0: also serve the Radio Paradise stand-in there
    }

    public sealed class CoreStandIn : IAsyncDisposable
    {
        public const string ServiceId = "00720724-5143-4a9b-abac-0e50cba674bb";
        internal const string DisplayVersion = "1.0 (stand-in)";

        internal readonly object Gate = new();   // guards the state, the connections and their subscriptions
        internal readonly CoreState State;
        internal readonly CoreStandInOptions Options;
        private readonly List<MooConnection> connections = new();
        private readonly List<string?> receivedTokens = new();
        private readonly Dictionary<string, HashSet<string>> issuedTokens = new();
        private readonly CancellationTokenSource stopping = new();
        private RadioParadiseStandIn? radioParadise;
        private UdpClient? udp;
        private WebApplication? app;
        private Task? soodTask, tickTask;

        private CoreStandIn(CoreStandInOptions options)
        {
            Options = options;
            State = new CoreState(options.DataFile ?? Path.Combine(AppContext.BaseDirectory, "core-data.json"));
        }

        public static async Task<CoreStandIn> StartAsync(CoreStandInOptions options)
        {
            var address = IPAddress.Parse(options.Address);
            // Only loopback addresses are accepted, unlike the Roon Core, which extensions reach
            // across the local network.
            if (!IPAddress.IsLoopback(address))
                throw new ArgumentException("the stand-in binds loopback addresses only: " + options.Address);
            var core = new CoreStandIn(options);
            try
            {
                // The SOOD socket is a plain unicast socket on the loopback address and joins no
                // multicast group, so only queries sent straight to this port arrive, unlike the
                // Roon Core, which also hears queries sent to the SOOD multicast group.
                core.udp = new UdpClient(new IPEndPoint(address, options.SoodPort));
                var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
                builder.Logging.ClearProviders().AddConsole().SetMinimumLevel(LogLevel.Warning);
                builder.Services.AddSingleton<IHostLifetime, QuietLifetime>();
                builder.Services.Configure<HostOptions>(h => h.ShutdownTimeout = TimeSpan.FromSeconds(2));
                builder.WebHost.UseKestrel(k =>
                {
                    k.Listen(address, options.HttpPort);
                    if (options.RadioParadisePort > 0)
                        k.Listen(address, options.RadioParadisePort);
                });
                if (options.RadioParadisePort > 0)
                    core.radioParadise = new RadioParadiseStandIn($"http://{options.Address}:{options.RadioParadisePort}");
                core.app = builder.Build();
                core.app.UseWebSockets();
                core.app.Run(core.HandleHttp);
                await core.app.StartAsync();
                core.soodTask = Task.Run(core.SoodLoop);
                core.tickTask = Task.Run(core.TickLoop);
                return core;
            }
            catch
            {
                await core.DisposeAsync();
                throw;
            }
        }

        public void SetOutputOnline(string outputId, bool online)
        {
            try
            {
                Mutate(s => s.SetOnline(outputId, online));
            }
            catch (BadRequest e)
            {
                throw new ArgumentException(e.Message, nameof(outputId));
            }
        }

        public string ZonesJson()
        {
            lock (Gate)
                return new JArray(State.Zones.Select(State.ZoneJson)).ToString(Formatting.None);
        }

        // A zone id (or an output id); an unknown one gives an empty array.
        public string QueueJson(string zoneId)
        {
            lock (Gate)
                return CoreState.QueueJson(State.Zones.FirstOrDefault(z => z.Id == zoneId || z.Outputs.Any(o => o.Id == zoneId))).ToString(Formatting.None);
        }

        public IReadOnlyList<string?> ReceivedTokens
        {
            get
            {
                lock (Gate)
                    return receivedTokens.ToList();
            }
        }

        public void DropConnections()
        {
            List<MooConnection> all;
            lock (Gate)
                all = connections.ToList();
            all.ForEach(c => c.Abort());
        }

        public async ValueTask DisposeAsync()
        {
            if (stopping.IsCancellationRequested)
                return;
            stopping.Cancel();
            DropConnections();
            udp?.Dispose();
            if (app != null)
            {
                await app.StopAsync();
                await app.DisposeAsync();
            }
            try
            {
                await Task.WhenAll(new[] { soodTask, tickTask }.OfType<Task>());
            }
            catch (Exception)
            {
                // stopped
            }
        }

        // Records the token an extension sent; gives it back when this core issued it to that
        // extension, else issues a new one.
        internal string Register(string extensionId, string? token)
        {
            lock (Gate)
            {
                receivedTokens.Add(token);
                if (!issuedTokens.TryGetValue(extensionId, out var issued))
                    issuedTokens[extensionId] = issued = new HashSet<string>();
                if (token != null && issued.Contains(token))
                    return token;
                // A new token is handed out at once, unlike the Roon Core, where a new extension
                // waits for authorization until a user enables it in the Core's settings.
                var fresh = Guid.NewGuid().ToString();
                issued.Add(fresh);
                return fresh;
            }
        }

        // Runs a change of state and pushes what it changed to every subscriber of every connection
        // (queued before the caller's own answer).
        internal void Mutate(Action<CoreState> change)
        {
            lock (Gate)
            {
                var before = Snapshot();
                try
                {
                    change(State);
                }
                finally
                {
                    Publish(before, Snapshot());
                }
            }
        }

        private record struct Seen(string Shape, long Seek, long Remaining, string Queue);

        // Per zone: its JSON without the playback clock, the clock, and the queue's JSON.
        private Dictionary<string, Seen> Snapshot()
        {
            var snapshot = new Dictionary<string, Seen>();
            foreach (var zone in State.Zones)
            {
                var json = State.ZoneJson(zone);
                long seek = (long?)json["now_playing"]?["seek_position"] ?? 0, remaining = (long)json["queue_time_remaining"]!;
                (json["now_playing"] as JObject)?.Remove("seek_position");
                json.Remove("queue_time_remaining");
                snapshot[zone.Id] = new Seen(json.ToString(Formatting.None), seek, remaining, CoreState.QueueJson(zone).ToString(Formatting.None));
            }
            return snapshot;
        }

        private void Publish(Dictionary<string, Seen> before, Dictionary<string, Seen> after)
        {
            var changed = new JObject();
            var added = State.Zones.Where(z => !before.ContainsKey(z.Id)).ToList();
            var removed = before.Keys.Where(id => !after.ContainsKey(id)).ToList();
            var kept = State.Zones.Where(z => before.ContainsKey(z.Id)).ToList();
            var reshaped = kept.Where(z => before[z.Id].Shape != after[z.Id].Shape).ToList();
            var moved = kept.Except(reshaped).Where(z => before[z.Id] with { Queue = "" } != after[z.Id] with { Queue = "" }).ToList();
            if (added.Count > 0)
                changed["zones_added"] = new JArray(added.Select(State.ZoneJson));
            if (removed.Count > 0)
                changed["zones_removed"] = new JArray(removed);
            if (reshaped.Count > 0)
                changed["zones_changed"] = new JArray(reshaped.Select(State.ZoneJson));
            if (moved.Count > 0)
            {
                changed["zones_seek_changed"] = new JArray(moved.Select(z => new JObject
                {
                    ["zone_id"] = z.Id,
                    ["seek_position"] = after[z.Id].Seek,
                    ["queue_time_remaining"] = after[z.Id].Remaining,
                }));
            }
            foreach (var connection in connections)
            {
                foreach (var sub in changed.Count > 0 ? connection.ZoneSubs : new())
                    connection.Send("CONTINUE", "Changed", sub.RequestId, changed);
                foreach (var sub in connection.QueueSubs)
                {
                    if ((before.GetValueOrDefault(sub.ZoneId).Queue ?? "[]") == (after.GetValueOrDefault(sub.ZoneId).Queue ?? "[]"))
                        continue;
                    // The whole queue is replaced: one remove and one insert.
                    var items = CoreState.QueueJson(State.Zones.FirstOrDefault(z => z.Id == sub.ZoneId), sub.Max);
                    var changes = new JArray();
                    if (sub.LastCount > 0)
                        changes.Add(new JObject { ["operation"] = "remove", ["index"] = 0, ["count"] = sub.LastCount });
                    if (items.Count > 0)
                        changes.Add(new JObject { ["operation"] = "insert", ["index"] = 0, ["items"] = items });
                    sub.LastCount = items.Count;
                    if (changes.Count > 0)
                        connection.Send("CONTINUE", "Changed", sub.RequestId, new JObject { ["changes"] = changes });
                }
            }
        }

        private async Task HandleHttp(HttpContext context)
        {
            if (radioParadise != null && context.Connection.LocalPort == Options.RadioParadisePort)
            {
                await radioParadise.Handle(context);
                return;
            }
            // Only the WebSocket endpoint at /api is served, and every other path gets 404,
            // whereas the Roon Core's HTTP port also serves images under /api/image.
            if (context.Request.Path != "/api" || !context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 404;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var connection = new MooConnection(this, socket);
            lock (Gate)
                connections.Add(connection);
            try
            {
                await connection.RunAsync(stopping.Token);
            }
            finally
            {
                lock (Gate)
                    connections.Remove(connection);
            }
        }

        private async Task TickLoop()
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (await timer.WaitForNextTickAsync(stopping.Token))
                Mutate(s => s.Tick());
        }

        // Answers a SOOD query for the Core's service id, by unicast to a loopback asker only.
        private async Task SoodLoop()
        {
            while (!stopping.IsCancellationRequested)
            {
                try
                {
                    var received = await udp!.ReceiveAsync(stopping.Token);
                    var query = ParseSood(received.Buffer);
                    if (query == null || query.Value.Type != 'Q' || !IPAddress.IsLoopback(received.RemoteEndPoint.Address)
                        || query.Value.Props.GetValueOrDefault("query_service_id") != ServiceId)
                        continue;
                    var reply = new List<(string, string)>
                    {
                        ("service_id", ServiceId), ("unique_id", Options.UniqueId), ("name", Options.Name),
                        ("display_version", DisplayVersion), ("http_port", Options.HttpPort.ToString()),
                    };
                    if (query.Value.Props.TryGetValue("_tid", out var tid))
                        reply.Add(("_tid", tid));
                    await udp.SendAsync(BuildSood('R', reply), received.RemoteEndPoint);
                }
                catch (SocketException)
                {
                    // a bad packet or an asker gone: wait for the next
                }
            }
        }

        // "SOOD", version 2, the type, then properties: key length (1 byte), key, value length
        // (2 bytes, big endian; 0xFFFF: null), value.
        internal static (char Type, Dictionary<string, string> Props)? ParseSood(byte[] b)
        {
            if (b.Length < 6 || Encoding.ASCII.GetString(b, 0, 4) != "SOOD" || b[4] != 2)
                return null;
            var props = new Dictionary<string, string>();
            for (int i = 6; i < b.Length;)
            {
                int keyLength = b[i++];
                if (i + keyLength + 2 > b.Length)
                    return null;
                var key = Encoding.UTF8.GetString(b, i, keyLength);
                int valueLength = (b[i + keyLength] << 8) | b[i + keyLength + 1];
                i += keyLength + 2;
                if (valueLength == 0xFFFF)
                    continue;
                if (i + valueLength > b.Length)
                    return null;
                props[key] = Encoding.UTF8.GetString(b, i, valueLength);
                i += valueLength;
            }
            return ((char)b[5], props);
        }

        internal static byte[] BuildSood(char type, IEnumerable<(string Key, string Value)> props)
        {
            var bytes = new List<byte>(Encoding.ASCII.GetBytes("SOOD")) { 2, (byte)type };
            foreach (var (key, value) in props)
            {
                var (k, v) = (Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(value));
                bytes.Add((byte)k.Length);
                bytes.AddRange(k);
                bytes.AddRange(new[] { (byte)(v.Length >> 8), (byte)v.Length });
                bytes.AddRange(v);
            }
            return bytes.ToArray();
        }

        // Keeps the host from handling Ctrl+C itself: Program (or the test) decides when to stop.
        private sealed class QuietLifetime : IHostLifetime
        {
            public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

            public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        }
    }
}
