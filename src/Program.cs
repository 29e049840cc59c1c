/*
 * Starts an ASP.NET Core host with API controllers, Razor Pages and server-side Blazor, and beside
 * it runs a background loop that repeatedly recreates and runs the Roon extension held by a
 * singleton provider. Before the host is built, the working directory is set to the app base
 * directory, and legacy config.json and automation.json files are moved into a data folder; an
 * existing copy there is never overwritten. When the host stops, the loop's token is cancelled and
 * Main waits for the loop to end. Exceptions from the host or from a loop pass are written to
 * timestamped text files.
 */
using macroon;
using static RoonApiLib.RoonApiBrowse;
using static RoonApiLib.RoonApiImage;
using static RoonApiLib.RoonApiTransport;

public class Program
{
    public static void Main(string[] args)
    {
        System.Console.WriteLine("AppContext.BaseDirectory = " + AppContext.BaseDirectory);
        // while the *.cs file is in the same folder as this Program.cs file, 
        // default current-directory and BaseDirectory are not always the same!!
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);

        // move config files to data folder in case of a upgrade
        if (!Directory.Exists("data"))
            Directory.CreateDirectory("data");

        // The root copy is deleted even when data already has the file, so the data copy always
        // wins.
        if (File.Exists("config.json"))
        {
            if (!File.Exists($"data{Path.DirectorySeparatorChar}config.json"))
                File.Copy("config.json", $"data{Path.DirectorySeparatorChar}config.json");
            File.Delete("config.json");
        }

        if (File.Exists("automation.json"))
        {
            if (!File.Exists($"data{Path.DirectorySeparatorChar}automation.json"))
                File.Copy("automation.json", $"data{Path.DirectorySeparatorChar}automation.json");
            File.Delete("automation.json");
        }

        var builder = WebApplication.CreateBuilder(args);

        // Registered as a singleton so the instance resolved below for the loop is the one the
        // container hands to any other consumer.
        builder.Services.AddSingleton<RoonExtensionProvider>();
        builder.Services.AddControllers();  // add api controllers
        builder.Services.AddRazorPages();   // add for blazor & static pages
        builder.Services.AddServerSideBlazor(); // add for blazor

        var app = builder.Build();

        // Configure the HTTP request pipeline.
        if (!app.Environment.IsDevelopment())
        {
            app.UseExceptionHandler("/Error");
        }

        app.UseStaticFiles();

        app.UseRouting();

        app.MapBlazorHub();

        app.MapFallbackToPage("/_Host");

        app.MapControllers();

        var logger = app.Services.GetRequiredService<ILogger<Program>>();
        logger.LogInformation("starting extension...");

        var cts = new CancellationTokenSource();

        var extProvider = app.Services.GetRequiredService<RoonExtensionProvider>();
        // Started before app.Run so the extension runs while the host blocks this thread.
        var taskExtension = Task.Run(async () =>
        {
            await runExtension(extProvider, cts.Token, logger);
        });

        try
        {
            app.Run();
        }
        catch (Exception ex)
        {
            var error = ex.ToString();
            File.WriteAllText($"macroon_exception_{DateTime.UtcNow:yyyyMMdd_HHmmss}.txt", error);
            logger.LogError(ex, "unhandled exception :(");
            // Rethrown after the dump file is written, so the shutdown steps below do not run on
            // this path.
            throw;
        }

        logger.LogInformation("shutting down...");
        // The loop sees cancellation at its while check and during its pause, so Wait returns
        // after the current run ends.
        cts.Cancel();
        taskExtension.Wait();
        logger.LogInformation("shutting down... done");
    }

    /// <summary>
    /// Each pass builds a fresh extension and awaits it until it returns or throws. A swallowed
    /// OperationCanceledException does not end the loop; only the while check does.
    /// </summary>
    private static async Task runExtension(RoonExtensionProvider extProvider, CancellationToken cancellationToken, ILogger logger)
    {
        logger.LogInformation("runExtension...");

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                logger.LogInformation("runExtension: recreating extension...");
                extProvider.ReCreate();
                await extProvider.Run(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // ignore
            }
            catch (Exception ex)
            {
                var error = ex.ToString();
                // The name has one-second resolution, so two failures within the same second write
                // to the same file.
                File.WriteAllText($"macroon_exception_{DateTime.UtcNow:yyyyMMdd_HHmmss}.txt", error);
                logger.LogError(ex, "unhandled exception :(");
            }
            // Pause before recreating so a run that ends or throws immediately does not spin;
            // cancellation also ends this wait.
            await Task.Delay(2000, cancellationToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }

        logger.LogInformation("runExtension... done");
    }
}
