/*
 * Sends the pause command to one output and waits 200 ms; the step fails only when OutputId is
 * missing.
 */
using Microsoft.Extensions.Logging;
using static RoonApiLib.RoonApiTransport;
using System.Threading.Tasks;

namespace macroon.automation
{
    public class MacroStepPause : IMacroStep
    {
        public string? OutputId { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string Title => "Pause";

        [Newtonsoft.Json.JsonIgnore]
        public string Description
        {
            get
            {
                var displayName = RoonExtensionProvider.Inst.Automation.DisplayNameByOutputId(OutputId ?? "");
                // A null display name is replaced by an empty string, so an unknown output still
                // yields "Output = ".
                return "Output = " + (displayName ?? "");
            }
        }

        public async Task<bool> Run(MacroRunContext context, ILogger logger)
        {
            if (OutputId == null)
            {
                return false;
            }
            logger.LogInformation("StepPause: OutputId = " + OutputId);
            await context.Automation.Transport().Control(OutputId, EControl.pause, context.CancellationToken);
            // After the command, a short cancellable pause runs before the step reports success;
            // the command's effect is not checked.
            await System.Threading.Tasks.Task.Delay(200, context.CancellationToken);
            return true;
        }
    }
}
