/*
 * Toggles between play and pause on one output with a single playpause command, then waits 200 ms;
 * the step fails only when OutputId is missing.
 */
using Microsoft.Extensions.Logging;
using static RoonApiLib.RoonApiTransport;
using System.Threading.Tasks;

namespace macroon.automation
{
    public class MacroStepPlayPause : IMacroStep
    {
        public string? OutputId { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string Title => "PlayPause";

        [Newtonsoft.Json.JsonIgnore]
        public string Description
        {
            get
            {
                var displayName = RoonExtensionProvider.Inst.Automation.DisplayNameByOutputId(OutputId ?? "");
                // Falls back to an empty name when the output id is unknown, giving "Output = ".
                return "Output = " + (displayName ?? "");
            }
        }

        public async Task<bool> Run(MacroRunContext context, ILogger logger)
        {
            if (OutputId == null)
            {
                return false;
            }
            logger.LogInformation("StepPlayPause: OutputId = " + OutputId);
            await context.Automation.Transport().Control(OutputId, EControl.playpause, context.CancellationToken);
            // This cancellable pause runs after the toggle; the resulting play state is not read
            // back, so the step returns true either way.
            await System.Threading.Tasks.Task.Delay(200, context.CancellationToken);
            return true;
        }
    }
}
