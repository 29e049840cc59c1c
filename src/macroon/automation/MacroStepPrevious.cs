/*
 * Sends the previous-track command to one output and waits 200 ms; a missing OutputId is the only
 * case that returns false.
 */
using Microsoft.Extensions.Logging;
using static RoonApiLib.RoonApiTransport;
using System.Threading.Tasks;

namespace macroon.automation
{
    public class MacroStepPrevious : IMacroStep
    {
        public string? OutputId { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string Title => "Previous";

        [Newtonsoft.Json.JsonIgnore]
        public string Description
        {
            get
            {
                var displayName = RoonExtensionProvider.Inst.Automation.DisplayNameByOutputId(OutputId ?? "");
                // When the output is unknown, the name part is empty and the text is just "Output
                // = ".
                return "Output = " + (displayName ?? "");
            }
        }

        public async Task<bool> Run(MacroRunContext context, ILogger logger)
        {
            if (OutputId == null)
            {
                return false;
            }
            logger.LogInformation("StepPrevious: OutputId = " + OutputId);
            await context.Automation.Transport().Control(OutputId, EControl.previous, context.CancellationToken);
            // The pause runs after the command and can be cancelled, which throws; otherwise the
            // step reports true without checking the effect.
            await System.Threading.Tasks.Task.Delay(200, context.CancellationToken);
            return true;
        }
    }
}
