// Stand-in for the Roon Core (and the Radio Paradise API), used only for runs and tests here:
// the command line. Lines "online <output_id>" / "offline <output_id>" on standard input switch
// an output on or off; Ctrl+C or SIGTERM ends it.
using System.Runtime.InteropServices;

namespace RoonCoreStandIn
{
    /// <summary>
    /// Reads the arguments as option and value pairs, exiting with code 2 on an unknown option or
    /// on a trailing option without a value. It then starts the core, hands standard input to
    /// ReadCommands on a background task and waits for a signal. The signal handler cancels the
    /// default termination, so Main returns 0 and the core is disposed.
    /// </summary>
    internal static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            var options = new CoreStandInOptions { RadioParadisePort = 8191 };
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                var value = args[i + 1];
                switch (args[i])
                {
                    case "--address": options.Address = value; break;
                    case "--sood-port": options.SoodPort = int.Parse(value); break;
                    case "--http-port": options.HttpPort = int.Parse(value); break;
                    case "--unique-id": options.UniqueId = value; break;
                    case "--name": options.Name = value; break;
                    case "--data": options.DataFile = value; break;
                    case "--rp-port": options.RadioParadisePort = int.Parse(value); break;
                    default:
                        Console.Error.WriteLine("unknown option " + args[i]
                            + "; options: --address A --sood-port N --http-port N --unique-id X --name N --data FILE --rp-port N");
                        return 2;
                }
            }
            if (args.Length % 2 != 0)
            {
                Console.Error.WriteLine("option without a value: " + args[^1]);
                return 2;
            }
            await using var core = await CoreStandIn.StartAsync(options);
            var rp = options.RadioParadisePort > 0 ? $", Radio Paradise http://{options.Address}:{options.RadioParadisePort}" : "";
            Console.WriteLine($"Roon Core stand-in \"{options.Name}\" ({options.UniqueId}): SOOD udp {options.Address}:{options.SoodPort}, "
                + $"API ws://{options.Address}:{options.HttpPort}/api{rp}");

            var stop = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            void OnSignal(PosixSignalContext context)
            {
                context.Cancel = true;
                stop.TrySetResult();
            }
            using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);
            _ = Task.Run(() => ReadCommands(core));
            await stop.Task;
            return 0;
        }

        // Ends at EOF, without ending the program.
        private static void ReadCommands(CoreStandIn core)
        {
            string? line;
            while ((line = Console.In.ReadLine()) != null)
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 2 && words[0] is "online" or "offline")
                {
                    try
                    {
                        core.SetOutputOnline(words[1], words[0] == "online");
                        Console.WriteLine($"{words[1]} is {words[0]}");
                    }
                    catch (ArgumentException e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }
                else if (words.Length > 0)
                {
                    Console.WriteLine("commands: online <output_id> | offline <output_id>");
                }
            }
        }
    }
}
