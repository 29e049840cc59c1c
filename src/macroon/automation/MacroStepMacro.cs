/*
 * Runs another macro by id as one step of the current macro, passing DelayMilliSeconds, or 0 when
 * unset, on to the automation.
 */
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace macroon.automation
{
    public class MacroStepMacro : IMacroStep
    {
        public string? MacroId { get; set; }
        public int? DelayMilliSeconds { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string Title => "Run\u00A0Macro";

        [Newtonsoft.Json.JsonIgnore]
        public string Description => $"MacroId = {MacroId}, DelayMilliSeconds = {DelayMilliSeconds}";

        public async Task<bool> Run(MacroRunContext context, ILogger logger)
        {
            if (MacroId == null)
            {
                return false;
            }
            // Returns true once RunMacro's task completes; no result from the called macro is
            // checked.
            await context.Automation.RunMacro(MacroId, DelayMilliSeconds ?? 0);
            return true;
        }
    }
}
