/*
 * Keeps one WebSocket connection to a Core and speaks MOO over it. receiver connects, and
 * reconnects 3 seconds after each loss. It starts receive, asks the registry for the Core's id,
 * and registers with the token saved for that Core. receive joins frames into messages, and parse
 * turns each into a MooMessage. dispatch then hands requests to a registered service handler, and
 * hands answers to the pending entry that SendRequest created under the same request id. Answer
 * callbacks and the unpair event go through the events channel and run one at a time in runEvents.
 * config.json holds named values such as the per-Core tokens.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RoonApiLib.Helper;

namespace RoonApiLib
{
    /// <summary>
    /// Connection to a Roon Core: MOO messages over a WebSocket, registration and pairing, the
    /// services the extension provides, and the extension's config file.
    /// </summary>
    public class RoonApi
    {
        /// <summary>
        /// The body of the registry register request. Null properties are left out by jsonSettings,
        /// and receiver fills in Token from the saved tokens before sending.
        /// </summary>
        public class RoonRegister
        {
            [JsonProperty("extension_id")]
            public string ExtensionId { get; set; }
            [JsonProperty("display_name")]
            public string DisplayName { get; set; }
            [JsonProperty("display_version")]
            public string DisplayVersion { get; set; }
            [JsonProperty("publisher")]
            public string Publisher { get; set; }
            [JsonProperty("email")]
            public string Email { get; set; }
            [JsonProperty("website")]
            public string WebSite { get; set; }
            [JsonProperty("token")]
            public string Token { get; set; }
            [JsonProperty("required_services")]
            public string[] RequiredServices { get; set; }
            [JsonProperty("optional_services")]
            public string[] OptionalServices { get; set; }
            [JsonProperty("provided_services")]
            public string[] ProvidedServices { get; set; }
        }

        /// <summary>
        /// One MOO message: a request (Verb REQUEST, Name "service/method") or a response (Verb
        /// COMPLETE or CONTINUE, Name Success, Subscribed, Changed, Registered or an error).
        /// </summary>
        public class MooMessage
        {
            public string Verb { get; set; }
            public string Name { get; set; }
            public int RequestId { get; set; }
            public string ContentType { get; set; }
            public byte[] Body { get; set; }

            /// <summary>
            /// Parsed again on every read. It is null unless the body is non-empty and declared as
            /// JSON, and JObject.Parse throws on a body that is not a JSON object.
            /// </summary>
            public JObject Json
            {
                get
                {
                    if (Body == null || Body.Length == 0 || ContentType != "application/json")
                        return null;
                    return JObject.Parse(Encoding.UTF8.GetString(Body));
                }
            }
        }

        /// <summary>
        /// The state of one outstanding request: First completes on the first answer, or with null
        /// when the connection ends; OnMessage sees every answer.
        /// </summary>
        private class Pending
        {
            /// <summary>
            /// RunContinuationsAsynchronously keeps the waiting caller's code off the receive loop
            /// that completes this source, so that code cannot hold up the reading of further
            /// messages.
            /// </summary>
            public TaskCompletionSource<MooMessage> First { get; } = new TaskCompletionSource<MooMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            public Func<MooMessage, Task> OnMessage { get; set; }
        }

        /// <summary>
        /// Omits null properties, so optional fields left null never reach the Core.
        /// </summary>
        private static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        private readonly Func<string, Task> onPaired;
        private readonly Func<string, Task> onUnPaired;
        private readonly string configDir;
        private readonly ILogger logger;
        /// <summary>
        /// Guards the read-modify-write of config.json, so two saves running at once cannot drop
        /// each other's keys.
        /// </summary>
        private readonly object lockConfig = new object();
        /// <summary>
        /// ClientWebSocket allows only one send at a time, so sends from callers, handlers and
        /// callbacks queue on this lock.
        /// </summary>
        private readonly AsyncLock lockSend = new AsyncLock();
        /// <summary>
        /// Keyed by request id; SendRequest callers add entries and the receive loop removes them,
        /// so both sides touch it.
        /// </summary>
        private readonly ConcurrentDictionary<int, Pending> pending = new ConcurrentDictionary<int, Pending>();
        /// <summary>
        /// Keyed by the service name without its method, such as "com.roonlabs.ping:1".
        /// </summary>
        private readonly Dictionary<string, Func<MooMessage, Task>> services = new Dictionary<string, Func<MooMessage, Task>>();
        // Callbacks run one after the other on their own task, never on the receiving loop, so
        // they may send requests and await the answers.
        private readonly Channel<Func<Task>> events = Channel.CreateUnbounded<Func<Task>>();
        /// <summary>
        /// Cancelled by Close; it ends the receiver loop, its connect and receive calls, and the
        /// wait before a reconnect.
        /// </summary>
        private readonly CancellationTokenSource ctsClose = new CancellationTokenSource();
        /// <summary>
        /// The current connection, or null between connections; senders read it once into a local
        /// so it cannot change under them.
        /// </summary>
        private ClientWebSocket socket;
        private int requestId;
        /// <summary>
        /// The id reported by the pairing service; it is set when registration succeeds and cleared
        /// when that connection is lost.
        /// </summary>
        private string pairedCoreId;

        public RoonApi(Func<string, Task> onPaired, Func<string, Task> onUnPaired, string configDir, ILogger logger)
        {
            this.onPaired = onPaired;
            this.onUnPaired = onUnPaired;
            this.configDir = configDir;
            this.logger = logger;

            // These two services are registered before anything connects, so the Core finds them
            // on its first request.
            RegisterService("com.roonlabs.ping:1", request => Reply(request, "COMPLETE", "Success", null));
            RegisterService("com.roonlabs.pairing:1", request =>
            {
                // pair is acknowledged with no body, subscribe_pairing stays open with CONTINUE,
                // and any other pairing method gets the current paired id once.
                if (request.Name.EndsWith("/pair"))
                    return Reply(request, "COMPLETE", "Success", null);
                var body = new { paired_core_id = pairedCoreId };
                if (request.Name.EndsWith("/subscribe_pairing"))
                    return Reply(request, "CONTINUE", "Subscribed", body);
                return Reply(request, "COMPLETE", "Success", body);
            });

            // The event loop runs until Close completes the channel.
            Task.Run(runEvents);
        }

        /// <summary>
        /// Rewrites the whole file on each call: it loads the file, replaces one key, creates the
        /// directory if needed and writes the file back indented, keeping the other keys. A null
        /// value is stored as JSON null, which LoadConfig returns as default.
        /// </summary>
        public void SaveConfig<T>(string key, T value)
        {
            lock (lockConfig)
            {
                var config = loadConfigFile();
                config[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
                Directory.CreateDirectory(configDir);
                File.WriteAllText(configPath(), config.ToString(Formatting.Indented));
            }
        }

        /// <summary>
        /// A missing key, JSON null, or a value that cannot be converted to T all give default(T),
        /// so callers need a fallback, as receiver does with ?? new Dictionary.
        /// </summary>
        public T LoadConfig<T>(string key)
        {
            lock (lockConfig)
            {
                var token = loadConfigFile()[key];
                if (token == null || token.Type == JTokenType.Null)
                    return default(T);
                try
                {
                    return token.ToObject<T>();
                }
                catch (Exception)
                {
                    return default(T);
                }
            }
        }

        private string configPath()
        {
            return Path.Combine(configDir, "config.json");
        }

        /// <summary>
        /// A missing file gives an empty object. So does an unreadable file or invalid JSON, which
        /// is also logged; in those two cases the next SaveConfig writes a file that holds only its
        /// own key.
        /// </summary>
        private JObject loadConfigFile()
        {
            try
            {
                if (File.Exists(configPath()))
                    return JObject.Parse(File.ReadAllText(configPath()));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "config.json");
            }
            return new JObject();
        }

        /// <summary>
        /// Adds a service the Core may call (such as "com.roonlabs.status:1"); the handler answers
        /// with Reply.
        /// </summary>
        public void RegisterService(string service, Func<MooMessage, Task> handler)
        {
            // A later registration under the same service name replaces the earlier handler.
            services[service] = handler;
        }

        /// <summary>
        /// Returns at once; connecting, registering and reconnecting all happen on a background
        /// task.
        /// </summary>
        public void StartReceiver(string ip, int port, RoonRegister register)
        {
            Task.Run(() => receiver(ip, port, register, ctsClose.Token));
        }

        public void Close()
        {
            // Cancels first so the receiver loop does not reconnect after the abort. Completing
            // the channel lets runEvents finish the callbacks already queued, then end.
            ctsClose.Cancel();
            socket?.Abort();
            events.Writer.TryComplete();
        }

        /// <summary>
        /// Sends a request and returns the first answer, or null when there is no connection or it
        /// is lost. onMessage, when given, gets every answer in turn, the first one included
        /// (subscriptions answer with CONTINUE until they end).
        /// </summary>
        public async Task<MooMessage> SendRequest(string name, object body, Func<MooMessage, Task> onMessage = null, CancellationToken cancellationToken = default)
        {
            // Read once, so a reconnect during this call cannot swap the socket between the check
            // and the send.
            var ws = socket;
            if (ws == null || ws.State != WebSocketState.Open)
                return null;
            // Ids start at 1 and stay unique per instance across reconnects.
            var id = Interlocked.Increment(ref requestId);
            var p = new Pending { OnMessage = onMessage };
            // Added before sending, so an answer that arrives right after the send still finds its
            // entry.
            pending[id] = p;
            try
            {
                await send(ws, "REQUEST", name, id, body);
            }
            catch (Exception ex)
            {
                logger.LogInformation($"SendRequest: {name}: {ex.Message}");
                pending.TryRemove(id, out _);
                return null;
            }
            // Completes with the first answer, or with null when the receive loop ends; cancelling
            // the token throws OperationCanceledException instead.
            return await p.First.Task.WaitAsync(cancellationToken);
        }

        /// <summary>
        /// Answers a request from the Core under that request's id; with no connection it does
        /// nothing.
        /// </summary>
        public Task Reply(MooMessage request, string verb, string name, object body)
        {
            var ws = socket;
            if (ws == null)
                return Task.CompletedTask;
            return send(ws, verb, name, request.RequestId, body);
        }

        /// <summary>
        /// Builds a MOO message. It holds the first line and Request-Id, then Content-Type and
        /// Content-Length (counted in UTF-8 bytes) when there is a body, then a blank line and the
        /// body. Example: an info request with id 1 and no body is "MOO/1 REQUEST
        /// com.roonlabs.registry:1/info\nRequest-Id: 1\n\n". It goes out as one binary WebSocket
        /// message.
        /// </summary>
        private async Task send(ClientWebSocket ws, string verb, string name, int id, object body)
        {
            byte[] content = null;
            var header = $"MOO/1 {verb} {name}\nRequest-Id: {id}\n";
            if (body != null)
            {
                content = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body, jsonSettings));
                header += $"Content-Type: application/json\nContent-Length: {content.Length}\n";
            }
            var packet = Encoding.UTF8.GetBytes(header + "\n");
            if (content != null)
                packet = packet.Concat(content).ToArray();
            // Serializing happens outside the lock; only the socket send itself is serialized.
            using (await lockSend.LockAsync())
            {
                await ws.SendAsync(new ArraySegment<byte>(packet), WebSocketMessageType.Binary, true, CancellationToken.None);
            }
        }

        private async Task receiver(string ip, int port, RoonRegister register, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Set by the Registered callback on the events task. If it is non-null once the
                // connection ends, this connection was paired and onUnPaired is raised.
                string coreId = null;
                try
                {
                    using (var ws = new ClientWebSocket())
                    {
                        logger.LogInformation($"connecting to ws://{ip}:{port}/api...");
                        await ws.ConnectAsync(new Uri($"ws://{ip}:{port}/api"), cancellationToken);
                        // Published before the first request, because SendRequest refuses to send
                        // without an open socket.
                        socket = ws;
                        // Receiving must start before the first request is awaited, or its answer
                        // would never be read and SendRequest would never return.
                        var receiving = receive(ws, cancellationToken);

                        var info = await SendRequest("com.roonlabs.registry:1/info", null, null, cancellationToken);
                        // With no answer or no core_id, registration is skipped and the loop only
                        // waits on receiving.
                        var infoCoreId = (string)info?.Json?["core_id"];
                        if (infoCoreId != null)
                        {
                            var tokens = LoadConfig<Dictionary<string, string>>("tokens") ?? new Dictionary<string, string>();
                            // Uses the token saved for this Core id, or none when no token has
                            // been saved for it.
                            register.Token = tokens.TryGetValue(infoCoreId, out var token) ? token : null;
                            // The Core answers Registered once the extension is enabled there,
                            // which may be long after the request.
                            await SendRequest("com.roonlabs.registry:1/register", register, msg =>
                            {
                                if (msg.Name == "Registered")
                                {
                                    var json = msg.Json;
                                    // Prefers the id in the Registered body and falls back to the
                                    // one from info.
                                    coreId = (string)json?["core_id"] ?? infoCoreId;
                                    tokens[coreId] = (string)json?["token"];
                                    // Tokens saved earlier for other Cores stay in the dictionary
                                    // and are written back with the new one.
                                    SaveConfig("tokens", tokens);
                                    pairedCoreId = coreId;
                                    logger.LogInformation($"registered: core_id = {coreId}");
                                    return onPaired(coreId);
                                }
                                return Task.CompletedTask;
                            }, cancellationToken);
                        }
                        // The register call returns with its first answer. The connection then
                        // lives until receive ends, and later answers still reach the callback
                        // while the request stays pending.
                        await receiving;
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    logger.LogInformation($"connection: {ex.Message}");
                }

                // Cleared before any wait, so SendRequest and Reply stop using the dead socket.
                socket = null;
                if (cancellationToken.IsCancellationRequested)
                    break;

                if (coreId != null)
                {
                    logger.LogInformation("connection lost");
                    pairedCoreId = null;
                    var lostCoreId = coreId;
                    // Queued rather than called directly, so onUnPaired runs after any callbacks
                    // already queued for this connection, such as onPaired.
                    events.Writer.TryWrite(() => onUnPaired(lostCoreId));
                }
                try
                {
                    // The pause between reconnect attempts; Close cancels it.
                    await Task.Delay(3000, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        /// <summary>
        /// Reads until the Core closes, the socket fails or the token is cancelled. Each message is
        /// dispatched and awaited before the next read, so a service handler that waited for an
        /// answer from the Core would hold up the read of that answer.
        /// </summary>
        private async Task receive(ClientWebSocket ws, CancellationToken cancellationToken)
        {
            // 64 KiB per read; a longer message arrives over several reads, which are joined in
            // the stream.
            var buffer = new byte[64 * 1024];
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    using (var stream = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
                            // A close frame ends the loop; the finally block still runs.
                            if (result.MessageType == WebSocketMessageType.Close)
                                return;
                            stream.Write(buffer, 0, result.Count);
                        } while (!result.EndOfMessage);

                        var msg = parse(stream.ToArray());
                        if (msg != null)
                            await dispatch(msg);
                    }
                }
            }
            finally
            {
                // Requests still waiting get no answer on this connection.
                foreach (var id in pending.Keys.ToList())
                {
                    // Each removed entry is completed with null, and any later answer carrying one
                    // of these ids is dropped.
                    if (pending.TryRemove(id, out var p))
                        p.First.TrySetResult(null);
                }
            }
        }

        /// <summary>
        /// The header ends at the first "\n\n"; a message without one is dropped. The first line is
        /// split into at most three parts, so a name containing spaces stays whole. The body is the
        /// rest of the data, cut to Content-Length when that is smaller. Example: 60 bytes with the
        /// blank line at 40 leave 18 body bytes, and Content-Length 10 takes the first 10.
        /// </summary>
        private static MooMessage parse(byte[] data)
        {
            var end = -1;
            for (var i = 0; i + 1 < data.Length; i++)
            {
                if (data[i] == '\n' && data[i + 1] == '\n')
                {
                    end = i;
                    break;
                }
            }
            if (end < 0)
                return null;
            var lines = Encoding.UTF8.GetString(data, 0, end).Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            var first = lines[0].Split(' ', 3);
            if (first.Length < 3 || first[0] != "MOO/1")
                return null;
            var msg = new MooMessage { Verb = first[1], Name = first[2] };
            var length = data.Length - end - 2;
            foreach (var line in lines.Skip(1))
            {
                var colon = line.IndexOf(':');
                if (colon < 0)
                    continue;
                var key = line.Substring(0, colon).Trim();
                var value = line.Substring(colon + 1).Trim();
                // Headers other than these three are ignored.
                if (key == "Request-Id")
                    msg.RequestId = int.Parse(value);
                else if (key == "Content-Type")
                    msg.ContentType = value;
                else if (key == "Content-Length")
                    length = Math.Min(length, int.Parse(value));
            }
            msg.Body = data.Skip(end + 2).Take(length).ToArray();
            return msg;
        }

        private async Task dispatch(MooMessage msg)
        {
            // Requests go to the handler of the service named before the last '/':
            // "com.roonlabs.ping:1/ping" goes to "com.roonlabs.ping:1". An unknown service gets an
            // InvalidRequest answer.
            if (msg.Verb == "REQUEST")
            {
                var slash = msg.Name.LastIndexOf('/');
                var service = slash < 0 ? msg.Name : msg.Name.Substring(0, slash);
                if (services.TryGetValue(service, out var handler))
                    await handler(msg);
                else
                    await Reply(msg, "COMPLETE", "InvalidRequest", new { error = "unknown service: " + service });
                return;
            }

            // An answer to an id that is no longer pending is dropped, whether the id was
            // completed or cleared when a connection ended.
            if (!pending.TryGetValue(msg.RequestId, out var p))
                return;
            // COMPLETE ends the request, so later answers with its id are dropped; CONTINUE keeps
            // the entry for the next answer.
            if (msg.Verb == "COMPLETE")
                pending.TryRemove(msg.RequestId, out _);
            if (p.OnMessage != null)
                events.Writer.TryWrite(() => p.OnMessage(msg));
            // TrySetResult succeeds only on the first answer; later answers leave First unchanged.
            p.First.TrySetResult(msg);
        }

        private async Task runEvents()
        {
            // Runs one callback at a time, in order; a callback that throws is logged and the next
            // one still runs.
            await foreach (var e in events.Reader.ReadAllAsync())
            {
                try
                {
                    await e();
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "event");
                }
            }
        }
    }
}
