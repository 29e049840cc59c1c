/*
 * Runs the built web app as a separate dotnet process from a temporary copy of its build output,
 * with config.json and automation.json placed in the folder root, against a CoreStandIn. It polls
 * until /macros serves a Blazor Server page and checks that both files were moved into data/. It
 * then waits until the app server answers on the app_port from the moved config, calls the run URL
 * and watches the Core's living-room volume change from 30 to 55. The process is killed and the
 * folder deleted whatever the outcome.
 */
using System.Diagnostics;
using System.Reflection;
using Newtonsoft.Json.Linq;
using RoonCoreStandIn;

namespace macroon.Tests
{
    public class ProgramProcessTests
    {
        private const int WebPort = 8111;

        /// <summary>
        /// A port nobody listens on (any address), in app_port's range 1024-49151: the app server
        /// binds every address, so a fixed port may be held by another run on this machine.
        /// </summary>
        public static int FreeAppPort()
        {
            // Port 0 lets the OS pick a free port; one at or above 49152, or equal to the port the
            // in-process tests use, is dropped and another is asked for. The listener is stopped
            // before returning, so the port is only known to be free at that moment.
            while (true)
            {
                var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, 0);
                l.Start();
                var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                if (port < 49152 && port != TestProgram.AppPort)
                    return port;
            }
        }

        /// <summary>
        /// The web app's build output (built as a project reference in this configuration).
        /// </summary>
        private static string BuildOutput()
        {
            // The test assembly's configuration name picks the matching bin folder; each parent of
            // the test's base directory is tried, and the exception is thrown once the file system
            // root is passed without finding the dll.
            var configuration = typeof(ProgramProcessTests).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration;
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                var output = Path.Combine(dir.FullName, "src", "roon_extension_macroon", "bin", configuration, "net10.0");
                if (File.Exists(Path.Combine(output, "roon_extension_macroon.dll")))
                    return output;
            }
            throw new DirectoryNotFoundException("no build output of src/roon_extension_macroon for " + configuration);
        }

        private static void CopyDir(string from, string to)
        {
            // File.Copy runs without overwrite, so the target must be a new folder, as the temp
            // subdirectory is.
            Directory.CreateDirectory(to);
            foreach (var f in Directory.GetFiles(from))
                File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (var d in Directory.GetDirectories(from))
                CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
        }

        [Fact]
        public async Task RunsAsProcessMovesFilesServesMacrosPageAndRunUrl()
        {
            var appPort = FreeAppPort();
            var dir = Directory.CreateTempSubdirectory("macroon-process-").FullName;
            CopyDir(BuildOutput(), dir);
            // Both files go in the root rather than data/ so the test can check that the program
            // moves them there.
            File.WriteAllText(Path.Combine(dir, "config.json"), $"{{\"app_port\":{appPort}}}");
            File.WriteAllText(Path.Combine(dir, "automation.json"),
                "{\"Macros\":[{\"Id\":\"proc-macro-1\",\"Steps\":[{\"Volume\":{\"OutputId\":\"out-living\",\"Value\":55}}]}],\"Triggers\":[],\"Lookups\":[]}");

            await using var core = await CoreStandIn.StartAsync(new CoreStandInOptions { Address = TestProgram.Address });
            // Output is captured so a failed assertion can show what the process printed.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { "roon_extension_macroon.dll", "--urls", $"http://{TestProgram.Address}:{WebPort}" })
                start.ArgumentList.Add(arg);
            start.Environment["ROON_SOOD_ADDRESS"] = TestProgram.Address;
            start.Environment["RADIO_PARADISE_API"] = $"http://{TestProgram.Address}:8191";
            start.Environment.Remove("ASPNETCORE_ENVIRONMENT");
            using var process = Process.Start(start)!;
            var output = new System.Collections.Concurrent.ConcurrentQueue<string>();
            process.OutputDataReceived += (s, e) => output.Enqueue(e.Data);
            process.ErrorDataReceived += (s, e) => output.Enqueue(e.Data);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            using var http = new HttpClient { BaseAddress = new Uri($"http://{TestProgram.Address}:{WebPort}/"), Timeout = TimeSpan.FromSeconds(5) };
            try
            {
                // A non-success status gives null and a refused connection throws inside Poll, so
                // both simply mean try again.
                var page = await Poll(async () =>
                {
                    var r = await http.GetAsync("macros");
                    return r.IsSuccessStatusCode ? await r.Content.ReadAsStringAsync() : null;
                });
                Assert.True(page != null, "no /macros:\n" + string.Join("\n", output));
                // These markers show the page came from Blazor Server rendering rather than some
                // other response.
                Assert.Contains("_framework/blazor.server.js", page);
                Assert.Contains("<!--Blazor:", page);

                foreach (var name in new[] { "config.json", "automation.json" })
                {
                    Assert.False(File.Exists(Path.Combine(dir, name)), name + " left in the root");
                    Assert.True(File.Exists(Path.Combine(dir, "data", name)), name + " not in data/");
                }
                Assert.Contains("proc-macro-1", File.ReadAllText(Path.Combine(dir, "data", "automation.json")));

                // Paired once the app server (app_port from the moved config.json) answers.
                var welcome = await Poll(async () =>
                {
                    // Each attempt opens and disposes its own connection, with at most 3 s to
                    // connect and 1 s to get the welcome.
                    await using var app = await AppClient.Connect(appPort).WaitAsync(TimeSpan.FromSeconds(3));
                    return await app.Next("welcome", null, 1000);
                });
                Assert.True(welcome != null, "not paired:\n" + string.Join("\n", output));
                // 30 is the Core's starting volume, checked so that reaching 55 below shows the
                // macro ran.
                Assert.Equal(30f, (float)Living(core)["volume"]!["value"]!);
                var run = await http.GetAsync("api/v1/Macro/Run?id=proc-macro");
                Assert.True(run.IsSuccessStatusCode);
                Assert.True(await TestProgram.Until(() => (float)Living(core)["volume"]!["value"]! == 55, 5000), "volume not set");
            }
            finally
            {
                // Killing the whole tree and waiting up to 5 s lets the files be released before
                // the folder is deleted; a failed delete is ignored.
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5000);
                try
                {
                    Directory.Delete(dir, true);
                }
                catch (Exception)
                {
                }
            }
        }

        private static async Task<T> Poll<T>(Func<Task<T>> get) where T : class
        {
            // Retries every 200 ms for up to 20 s, each attempt capped at 5 s; a null result and
            // an exception both lead to another try, and null is returned when time runs out.
            for (var end = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < end; await Task.Delay(200))
            {
                try
                {
                    var value = await get().WaitAsync(TimeSpan.FromSeconds(5));
                    if (value != null)
                        return value;
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        private static JObject Living(CoreStandIn core)
        {
            // Flattens every zone's outputs; First throws if the living-room output is missing.
            return JArray.Parse(core.ZonesJson()).OfType<JObject>()
                .SelectMany(z => z["outputs"]!.OfType<JObject>()).First(o => (string)o["output_id"] == "out-living");
        }
    }
}
