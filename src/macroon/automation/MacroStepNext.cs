/*
 * Sends the next-track command to one output and then waits 200 ms, returning false only when no
 * OutputId is set.
 */
using Microsoft.Extensions.Logging;
using static RoonApiLib.RoonApiTransport;
using System.Threading.Tasks;

namespace macroon.automation
{
    public class MacroStepNext : IMacroStep
    {
        public string? OutputId { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string Title => "Next";

        [Newtonsoft.Json.JsonIgnore]
        public string Description
        {
            get
            {
                var displayName = RoonExtensionProvider.Inst.Automation.DisplayNameByOutputId(OutputId ?? "");
                // An unknown output gives an empty name, so the text reads just "Output = ".
                return "Output = " + (displayName ?? "");
            }
        }

        public async Task<bool> Run(MacroRunContext context, ILogger logger)
        {
            if (OutputId == null)
            {
                return false;
            }
            logger.LogInformation("StepNext: OutputId = " + OutputId);
            await context.Automation.Transport().Control(OutputId, EControl.next, context.CancellationToken);
            // The 200 ms pause is cancellable; cancellation throws rather than returning false.
            await System.Threading.Tasks.Task.Delay(200, context.CancellationToken);
            return true;
        }
    }
}
