/*
 * Plays items of a library tag on one output through a chain of search browses. It searches for
 * Tag, opens the result category titled "Tags", and picks the tag whose title matches Tag ignoring
 * case. It then descends into the first entry twice and browses the last one with the output as
 * target. Each level is checked for a null or empty result, any gap ends the step with false, and
 * cancellation is checked after every load.
 */
using Microsoft.Extensions.Logging;
using static RoonApiLib.RoonApiBrowse;
using System.Linq;
using System.Threading.Tasks;

namespace macroon.automation
{
    public class MacroStepPlayTag : IMacroStep
    {
        public string? OutputId { get; set; }
        public string? Tag { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string Title => "Play\u00A0Tag";

        [Newtonsoft.Json.JsonIgnore]
        public string Description
        {
            get
            {
                var displayName = RoonExtensionProvider.Inst.Automation.DisplayNameByOutputId(OutputId ?? "");
                return "Output = " + (displayName ?? "") + ", Tag = " + Tag;
            }
        }

        public async Task<bool> Run(MacroRunContext context, ILogger logger)
        {
            if (OutputId == null || Tag == null)
            {
                return false;
            }
            logger.LogInformation("StepPlayTag: OutputId = " + OutputId + ", Tag = " + Tag);
            // Input carries the search text, and PopAll starts the search from the root so earlier
            // browse state does not affect it.
            var result = await context.Automation.Browse().BrowseAndLoad(new BrowseOptions()
            {
                Hierarchy = "search",
                PopAll = true,
                Input = Tag,
            }, context.CancellationToken);
            if (result == null)
            {
                return false;
            }
            context.CancellationToken.ThrowIfCancellationRequested();
            if (result.Items == null || result.Items.Length == 0)
            {
                return false;
            }
            // The category is chosen by its exact title "Tags", so only the tag section of the
            // search results is used.
            var itemMain = result.Items.FirstOrDefault(item => item.Title == "Tags");
            if (itemMain == null)
            {
                return false;
            }
            if (string.IsNullOrEmpty(itemMain.ItemKey))
            {
                return false;
            }
            result = await context.Automation.Browse().BrowseAndLoad(new BrowseOptions()
            {
                Hierarchy = "search",
                ItemKey = itemMain.ItemKey,
            }, context.CancellationToken);
            if (result == null)
            {
                return false;
            }
            context.CancellationToken.ThrowIfCancellationRequested();
            if (result.Items == null || result.Items.Length == 0)
            {
                return false;
            }
            // The tag match ignores case, so Tag = "jazz" also finds a tag titled "Jazz".
            var itemTag = result.Items.FirstOrDefault(item => item.Title.ToLower() == Tag.ToLower());
            if (itemTag == null)
            {
                return false;
            }
            result = await context.Automation.Browse().BrowseAndLoad(new BrowseOptions()
            {
                Hierarchy = "search",
                ItemKey = itemTag.ItemKey,
            }, context.CancellationToken);
            if (result == null)
            {
                return false;
            }
            context.CancellationToken.ThrowIfCancellationRequested();
            if (result.Items == null || result.Items.Length == 0)
            {
                return false;
            }
            // From here on, the first entry at each level is taken without checking its title, so
            // the outcome depends on the order the server returns.
            result = await context.Automation.Browse().BrowseAndLoad(new BrowseOptions()
            {
                Hierarchy = "search",
                ItemKey = result.Items[0].ItemKey,
            }, context.CancellationToken);
            if (result == null)
            {
                return false;
            }
            context.CancellationToken.ThrowIfCancellationRequested();
            if (result.Items == null || result.Items.Length == 0)
            {
                return false;
            }
            // Only this final call carries ZoneOrOutputId, which applies the chosen item to
            // OutputId; the earlier loads only navigate.
            await context.Automation.Browse().Browse(new BrowseOptions()
            {
                Hierarchy = "search",
                ItemKey = result.Items[0].ItemKey,
                ZoneOrOutputId = OutputId,
            }, context.CancellationToken);
            // Returns true once the final browse completes, without checking its result.
            await System.Threading.Tasks.Task.Delay(200, context.CancellationToken);
            return true;
        }
    }
}
