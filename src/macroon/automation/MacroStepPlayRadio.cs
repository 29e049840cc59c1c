/*
 * Starts an internet radio station on one output. It loads the top level of the internet_radio
 * browse hierarchy, finds the station whose title equals Source exactly, and browses that item
 * with the output as target. A missing result or no matching station gives false.
 */
using Microsoft.Extensions.Logging;
using static RoonApiLib.RoonApiBrowse;
using System.Linq;
using System.Threading.Tasks;

namespace macroon.automation
{
    public class MacroStepPlayRadio : IMacroStep
    {
        public string? OutputId { get; set; }
        public string? Source { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string Title => "Play\u00A0Radio";

        [Newtonsoft.Json.JsonIgnore]
        public string Description
        {
            get
            {
                var displayName = RoonExtensionProvider.Inst.Automation.DisplayNameByOutputId(OutputId ?? "");
                return "Output = " + (displayName ?? "") + ", Source = " + Source;
            }
        }

        public async Task<bool> Run(MacroRunContext context, ILogger logger)
        {
            if (OutputId == null || Source == null)
            {
                return false;
            }
            logger.LogInformation("StepPlayRadio: > OutputId = " + OutputId + ", Source = " + Source);
            // PopAll resets the browse to the hierarchy's root, so the station list is read from
            // the top whatever an earlier step left open.
            var result = await context.Automation.Browse().BrowseAndLoad(new BrowseOptions()
            {
                Hierarchy = "internet_radio",
                PopAll = true,
            }, context.CancellationToken);
            if (result == null)
            {
                return false;
            }
            context.CancellationToken.ThrowIfCancellationRequested();
            var item = result.Items.FirstOrDefault(_item => _item.Title == Source);
            if (item == null)
            {
                return false;
            }
            // The matched item is browsed once with ZoneOrOutputId; only the top level is
            // searched, so stations listed deeper are not found.
            await context.Automation.Browse().Browse(new BrowseOptions()
            {
                ItemKey = item.ItemKey,
                Hierarchy = "internet_radio",
                ZoneOrOutputId = OutputId
            }, context.CancellationToken);
            await System.Threading.Tasks.Task.Delay(200, context.CancellationToken);
            return true;
        }
    }
}
