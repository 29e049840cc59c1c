/*
 * Starts playback on one output and confirms it by polling the zone state, retrying along the way
 * and finally falling back to playing the first queue item. A zone that is already playing is left
 * alone and reported as false, so the context records this step as not performed.
 */
using Microsoft.Extensions.Logging;
using static RoonApiLib.RoonApiTransport;
using System.Threading.Tasks;

namespace macroon.automation
{
    public class MacroStepPlay : IMacroStep
    {
        public string? OutputId { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string Title => "Play";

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
            logger.LogInformation("StepPlay: OutputId = " + OutputId);

            var zone = context.Automation.Transport().ZoneByOutputId(OutputId);
            if (zone != null && zone.State == EState.playing)
            {
                return false;
            }

            // A zone that is unknown or does not allow play skips the polling and goes straight to
            // the queue fallback.
            bool isPlayAllowed = (zone != null && zone.IsPlayAllowed);
            bool activate = !isPlayAllowed;
            if (isPlayAllowed)
            {
                await context.Automation.Transport().Control(OutputId, EControl.play, context.CancellationToken);
                // Polls up to 21 times at 500 ms, about 10.5 seconds in all; counter stays above
                // zero only if playback was seen.
                int counter = 21;
                while (counter > 0)
                {
                    await System.Threading.Tasks.Task.Delay(500, context.CancellationToken);
                    zone = context.Automation.Transport().ZoneByOutputId(OutputId);
                    if (zone != null && zone.State == EState.playing)
                    {
                        break;
                    }
                    // Retries on the 8th and 15th poll without playback, when counter is 14 and 7,
                    // by pausing, waiting 100 ms and sending play again.
                    if (counter == 14 || counter == 7)
                    {
                        logger.LogInformation("StepPlay: retrying Play...");
                        await context.Automation.Transport().Control(OutputId, EControl.pause, context.CancellationToken);
                        await System.Threading.Tasks.Task.Delay(100, context.CancellationToken);
                        await context.Automation.Transport().Control(OutputId, EControl.play, context.CancellationToken);
                    }
                    counter = counter - 1;
                }
                logger.LogInformation($"StepPlay: counter = {counter}");
                // When all 21 polls fail, counter ends at 0 and the queue fallback runs.
                activate = counter <= 0;
            }
            if (activate)
            {
                // The zone is looked up again after polling; with no zone or an empty queue,
                // nothing more is sent, yet the step still returns true.
                zone = context.Automation.Transport().ZoneByOutputId(OutputId);
                if (zone != null)
                {
                    var queueItems = context.Automation.Transport().QueueItemsByZoneId(zone.ZoneId);
                    if (queueItems != null && queueItems.Length > 0)
                    {
                        await context.Automation.Transport().PlayFromHere(new RoonPlayFromHere()
                        {
                            ZoneOrOutputId = OutputId,
                            QueueItemId = queueItems[0].QueueItemId
                        }, context.CancellationToken);
                    }
                }
            }
            await System.Threading.Tasks.Task.Delay(200, context.CancellationToken);
            return true;
        }
    }
}
