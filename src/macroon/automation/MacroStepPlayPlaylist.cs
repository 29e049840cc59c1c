/*
 * Plays a named playlist on one output by walking the playlists browse hierarchy. It resets to the
 * top level, opens the playlist whose title matches Source exactly, and descends into that level's
 * first entry. It then picks the action whose title matches Action ignoring case and browses it
 * with the output as target. Any level that comes back empty or without a match ends the step with
 * false.
 */
using Microsoft.Extensions.Logging;
using static RoonApiLib.RoonApiBrowse;
using System.Linq;
using System.Threading.Tasks;

namespace macroon.automation
{
    public class MacroStepPlayPlaylist : IMacroStep
    {
        public string? OutputId { get; set; }
        public string? Source { get; set; }
        public string? Action { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string Title => "Play\u00A0Playlist";

        [Newtonsoft.Json.JsonIgnore]
        public string Description
        {
            get
            {
                var displayName = RoonExtensionProvider.Inst.Automation.DisplayNameByOutputId(OutputId ?? "");
                return $"Output = {displayName}, Source = {Source}, Action = {Action}";
            }
        }

        public async Task<bool> Run(MacroRunContext context, ILogger logger)
        {
            if (OutputId == null || Source == null || Action == null)
            {
                return false;
            }
            logger.LogInformation($"StepPlayPlaylist: OutputId = {OutputId}, Source = {Source}, Action = {Action}");
            var result = await context.Automation.Browse().BrowseAndLoad(new BrowseOptions()
            {
                Hierarchy = "playlists",
                PopAll = true,
            }, context.CancellationToken);
            if (result == null)
            {
                return false;
            }
            // Cancellation is checked between the first load and the title search, so a cancelled
            // run throws here instead of continuing.
            context.CancellationToken.ThrowIfCancellationRequested();
            // Source must match the playlist title exactly, including case, while the later Action
            // lookup compares in lower case.
            var item = result.Items.FirstOrDefault(_item => _item.Title == Source);
            if (item == null)
            {
                return false;
            }
            result = await context.Automation.Browse().BrowseAndLoad(new BrowseOptions()
            {
                Hierarchy = "playlists",
                ItemKey = item.ItemKey,
            }, context.CancellationToken);
            if (result == null || result.Items == null || result.Items.Length == 0)
            {
                return false;
            }
            // Goes into the first entry of the playlist level, which is expected to hold the
            // action list.
            result = await context.Automation.Browse().BrowseAndLoad(new BrowseOptions()
            {
                Hierarchy = "playlists",
                ItemKey = result.Items[0].ItemKey,
            }, context.CancellationToken);
            if (result == null)
            {
                return false;
            }
            item = result.Items.FirstOrDefault(_item => _item.Title.ToLower() == Action.ToLower());
            if (item == null)
            {
                return false;
            }
            // Only this last call passes ZoneOrOutputId, so the chosen action is applied to
            // OutputId; the earlier calls only navigate.
            await context.Automation.Browse().Browse(new BrowseOptions()
            {
                ItemKey = item.ItemKey,
                Hierarchy = "playlists",
                ZoneOrOutputId = OutputId
            }, context.CancellationToken);
            // Waits 200 ms and returns true without checking the result of the final browse.
            await System.Threading.Tasks.Task.Delay(200, context.CancellationToken);
            return true;
        }
    }
}
