/*
 * Restarts the queue of the output's zone from its first item through play-from-here, returning
 * false when the zone is unknown or its queue is empty.
 */
using Microsoft.Extensions.Logging;
using static RoonApiLib.RoonApiTransport;
using System.Threading.Tasks;

namespace macroon.automation
{
    public class MacroStepPlayQueue : IMacroStep
    {
        public string? OutputId { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string Title => "Play\u00A0Queue";

        [Newtonsoft.Json.JsonIgnore]
        public string Description
        {
            get
            {
                var displayName = RoonExtensionProvider.Inst.Automation.DisplayNameByOutputId(OutputId ?? "");
                return "Output = " + (displayName ?? "");
            }
        }

        public async Task<bool> Run(MacroRunContext context, ILogger logger)
        {
            if (OutputId == null)
            {
                return false;
            }
            logger.LogInformation("StepPlayQueue: > OutputId = " + OutputId);
            var zone = context.Automation.Transport().ZoneByOutputId(OutputId);
            if (zone == null)
            {
                return false;
            }
            // Queue items are looked up by zone id, not output id, so the zone has to be resolved
            // first.
            var queueItems = context.Automation.Transport().QueueItemsByZoneId(zone.ZoneId);
            if (queueItems == null || queueItems.Length == 0)
            {
                return false;
            }
            // The first queue item is always chosen, so playback starts at the top of the queue.
            await context.Automation.Transport().PlayFromHere(new RoonPlayFromHere()
            {
                ZoneOrOutputId = OutputId,
                QueueItemId = queueItems[0].QueueItemId
            }, context.CancellationToken);
            // A short cancellable pause runs before the step reports success.
            await System.Threading.Tasks.Task.Delay(200, context.CancellationToken);
            return true;
        }
    }
}
