/*
 * Sets up each test. TestProgram gives the program's extension loop a temporary working folder
 * holding data/config.json and an optional automation file. It points discovery and the Radio
 * Paradise API at loopback through environment variables, starts the CoreStandIn cores and waits
 * for pairing; disposing it cancels the loop, stops the cores and removes the folder. LogCollector
 * keeps the program's log lines for tests to search, and AppClient talks to the app server over a
 * WebSocket, queuing each incoming message for Next to take. The working directory, environment
 * variables, Log and Ext are shared by the whole process, so the assembly attribute runs tests one
 * at a time.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using macroon;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RoonCoreStandIn;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace macroon.Tests
{
    /// <summary>
    /// Runs the program's own extension loop (Program.runExtension) in this process, in a folder of
    /// its own that stands for the binaries folder, against Core stand-ins on loopback addresses.
    /// </summary>
    public sealed class TestProgram : IAsyncDisposable
    {
        // Another loopback address and app port let several test runs share this machine.
        public static readonly string Address = Environment.GetEnvironmentVariable("TEST_LOOPBACK") ?? "127.0.0.1";
        /// <summary>
        /// TEST_APP_PORT sets the app port that Start writes into the config unless the test's
        /// config gives one.
        /// </summary>
        public static readonly int AppPort = int.Parse(Environment.GetEnvironmentVariable("TEST_APP_PORT") ?? "8090");
        /// <summary>
        /// One collector serves all tests and keeps old lines until Clear, so tests that search it
        /// clear it first.
        /// </summary>
        public static readonly LogCollector Log = new LogCollector();

        public string Dir { get; }
        public List<CoreStandIn> Cores { get; } = new List<CoreStandIn>();
        public CoreStandIn Core => Cores[0];
        public RoonExtensionProvider Provider { get; }
        /// <summary>
        /// A restart puts a new instance here, so tests compare references to see that one
        /// happened.
        /// </summary>
        public static RoonExtension Ext => RoonExtensionProvider.Inst;

        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        /// <summary>
        /// Captured at construction, before Start moves into Dir, so DisposeAsync can go back.
        /// </summary>
        private readonly string oldDir = Directory.GetCurrentDirectory();
        /// <summary>
        /// Completed until Start runs the loop, so DisposeAsync can always await it.
        /// </summary>
        private Task loop = Task.CompletedTask;

        private TestProgram()
        {
            Dir = Directory.CreateTempSubdirectory("macroon-test-").FullName;
            Directory.CreateDirectory(Path.Combine(Dir, "data"));
            Provider = new RoonExtensionProvider(LoggerFactory.Create(b => b.AddProvider(Log).SetMinimumLevel(LogLevel.Information)));
        }

        /// <summary>
        /// Starts the cores (null: one stand-in on Address with the Radio Paradise stand-in), writes data/config.json and
        /// data/automation.json when given, runs the loop and, with connect, waits until the
        /// extension is paired and its app server is open.
        /// </summary>
        public static async Task<TestProgram> Start(string config = null, string automation = null, bool connect = true, string soodAddress = null, CoreStandInOptions[] cores = null)
        {
            var p = new TestProgram();
            var json = JObject.Parse(config ?? "{}");
            if (json["app_port"] == null)
                json["app_port"] = AppPort;
            // The config is parsed and written back, so single-quoted input ends up as standard
            // JSON.
            File.WriteAllText(Path.Combine(p.Dir, "data", "config.json"), json.ToString());
            if (automation != null)
                File.WriteAllText(Path.Combine(p.Dir, "data", "automation.json"), automation);
            // The loop finds data/ under the current directory, so this has to happen before it
            // starts.
            Directory.SetCurrentDirectory(p.Dir);
            Environment.SetEnvironmentVariable("ROON_SOOD_ADDRESS", soodAddress ?? Address);
            Environment.SetEnvironmentVariable("RADIO_PARADISE_API", $"http://{Address}:8191");
            if (cores == null)
                cores = new[] { new CoreStandInOptions { Address = Address, RadioParadisePort = 8191 } };
            foreach (var options in cores)
                p.Cores.Add(await CoreStandIn.StartAsync(options));

            var runExtension = typeof(Program).GetMethod("runExtension", BindingFlags.NonPublic | BindingFlags.Static)!;
            // runExtension is non-public and static, so it is found and called by reflection; the
            // Task it returns is kept so DisposeAsync can wait for the loop to end.
            p.loop = Task.Run(() => (Task)runExtension.Invoke(null, new object[] { p.Provider, p.cts.Token, Log.CreateLogger("Program") })!);
            if (connect)
                Assert.True(await Until(() => Ext != null && Ext.IsConnected && Ext.Automation.Transport().Zones.Count > 0, 20000), "not connected");
            return p;
        }

        public static async Task<bool> Until(Func<bool> condition, int timeoutMs = 10000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < end)
            {
                if (condition())
                    return true;
                await Task.Delay(100);
            }
            // One last check after the deadline catches a condition that became true during the
            // final delay.
            return condition();
        }

        /// <summary>
        /// The stand-in's zone that holds the output, as the Core sends it.
        /// </summary>
        public JObject CoreZone(string outputId, int core = 0)
        {
            // Null when no zone of that core holds the output.
            return JArray.Parse(Cores[core].ZonesJson()).OfType<JObject>()
                .FirstOrDefault(z => z["outputs"]!.Any(o => (string)o["output_id"] == outputId));
        }

        public async ValueTask DisposeAsync()
        {
            // The loop is cancelled and awaited so the program stops before its cores and folder
            // go away; the working directory is restored before deleting, and a failed delete is
            // ignored.
            cts.Cancel();
            await loop;
            foreach (var core in Cores)
                await core.DisposeAsync();
            Directory.SetCurrentDirectory(oldDir);
            try
            {
                Directory.Delete(Dir, true);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Keeps every log line of the program, so a test can look for one.
    /// </summary>
    public sealed class LogCollector : ILoggerProvider, ILogger
    {
        private readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();

        /// <summary>
        /// Substring matches over every line kept since the last Clear.
        /// </summary>
        public bool Contains(string text) => lines.Any(l => l.Contains(text));
        public int Count(string text) => lines.Count(l => l.Contains(text));
        public void Clear() => lines.Clear();
        /// <summary>
        /// The same object is both provider and logger for every category; IsEnabled accepts all
        /// levels, so the factory's Information minimum does the filtering.
        /// </summary>
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) => lines.Enqueue(formatter(state, exception));
        public void Dispose() { }
    }

    /// <summary>
    /// The phone app's side of the app server: JSON messages over a WebSocket.
    /// </summary>
    public sealed class AppClient : IAsyncDisposable
    {
        private readonly ClientWebSocket ws = new ClientWebSocket();
        private readonly List<JObject> received = new List<JObject>();

        public static async Task<AppClient> Connect(int port = 0)
        {
            // Port 0 means the default app port; the receive loop starts unawaited and collects
            // messages in the background.
            port = port == 0 ? TestProgram.AppPort : port;
            var c = new AppClient();
            using var cts = new CancellationTokenSource(5000);
            await c.ws.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), cts.Token);
            _ = c.receive();
            return c;
        }

        public Task Send(object msg)
        {
            return ws.SendAsync(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(msg)), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        /// <summary>
        /// The next message with that command (and matching the condition), taken off what came in.
        /// </summary>
        public async Task<JObject> Next(string command, Func<JObject, bool> condition = null, int timeoutMs = 10000)
        {
            JObject found = null;
            await TestProgram.Until(() =>
            {
                lock (received)
                {
                    // The match is removed so a later call won't return the same message; on
                    // timeout, null is returned.
                    found = received.FirstOrDefault(m => (string)m["command"] == command && (condition == null || condition(m)));
                    if (found != null)
                        received.Remove(found);
                }
                return found != null;
            }, timeoutMs);
            return found;
        }

        private async Task receive()
        {
            // Reads of up to 1 MiB are joined until EndOfMessage into one JSON message; a Close
            // message or any error ends the loop quietly, after which Next can only time out.
            var buffer = new byte[1 << 20];
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    using var stream = new MemoryStream();
                    WebSocketReceiveResult r;
                    do
                    {
                        r = await ws.ReceiveAsync(buffer, CancellationToken.None);
                        stream.Write(buffer, 0, r.Count);
                    } while (!r.EndOfMessage);
                    if (r.MessageType == WebSocketMessageType.Close)
                        return;
                    var msg = JObject.Parse(Encoding.UTF8.GetString(stream.ToArray()));
                    lock (received)
                        received.Add(msg);
                }
            }
            catch (Exception)
            {
            }
        }

        public async ValueTask DisposeAsync()
        {
            try
            {
                // Closing can fail if the server has already gone; that is ignored so the socket
                // is still disposed.
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
            catch (Exception)
            {
            }
            ws.Dispose();
        }
    }
}
