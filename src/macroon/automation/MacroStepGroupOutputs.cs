/*
 * Groups one output with another through the transport API as a single macro step, and builds a
 * list of candidate output ids to group with. Run skips the request when the step just before it
 * was a successful grouping with the same OutputIdOther. It can also require the zone to be
 * playing, and it resolves the zone's first output before sending the group request.
 */
using Microsoft.Extensions.Logging;
using static RoonApiLib.RoonApiTransport;
using System;
using System.Collections.Generic;

namespace macroon.automation
{
    public class MacroStepGroupOutputs : IMacroStep
    {
        public string? OutputId { get; set; }
        public string? OutputIdOther { get; set; }
        public bool? IfPlaying { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string Title => "Group\u00A0Outputs";

        [Newtonsoft.Json.JsonIgnore]
        public string Description
        {
            get
            {
                var displayName = RoonExtensionProvider.Inst.Automation.DisplayNameByOutputId(OutputId ?? "");
                var displayNameOther = RoonExtensionProvider.Inst.Automation.DisplayNameByOutputId(OutputIdOther ?? "");
                // An unknown id, or the literal "all", is shown as All; for example, OutputIdOther
                // = "all" gives "OutputToBeAdded = All".
                if (string.IsNullOrEmpty(displayNameOther) || OutputIdOther == "all")
                {
                    displayNameOther = "All";
                }
                return $"Output = {displayName}, OutputToBeAdded = {displayNameOther}, IfPlaying = {IfPlaying == true}";
            }
        }

        /// <summary>
        /// Starts from the "all" entry, adds the ids the output reports it can group with, then
        /// removes every occurrence of OutputId itself. If the provider or output is not available,
        /// only "all" is left.
        /// </summary>
        public string[] CanGroupWith()
        {
            var outputIds = new List<string>() { "all" };
            var output = RoonExtensionProvider.Inst?.Automation.Transport().OutputByOutputId(OutputId);
            if (output != null && output.CanGroupWithOuputIds != null)
            {
                outputIds.AddRange(output.CanGroupWithOuputIds);
            }
            outputIds.RemoveAll((id) => id == OutputId);
            return outputIds.ToArray();
        }

        public async System.Threading.Tasks.Task<bool> Run(MacroRunContext context, ILogger logger)
        {
            if (OutputId == null || OutputIdOther == null)
            {
                return false;
            }
            logger.LogInformation($"StepGroupOutputs: OutputId = {OutputId}, OutputIdOther = {OutputIdOther}, IfPlaying = {IfPlaying == true}");
            // Only OutputIdOther is compared, not OutputId, and only a previous success counts; a
            // failed or different previous step falls through to a real group call.
            if (context.LastStep is MacroStepGroupOutputs lastGroupOutputs && lastGroupOutputs.OutputIdOther == OutputIdOther)
            {
                if (context.LastStepResult.HasValue && context.LastStepResult.Value == true)
                {
                    logger.LogInformation("StepGroupOutputs: Skipping... (already grouped)");
                    return true;
                }
            }
            var zone = context.Automation.Transport().ZoneByOutputId(OutputId);
            // Skips only when IfPlaying is true and the zone is known and not playing; an unknown
            // zone, or IfPlaying false or unset, still groups.
            if (IfPlaying.HasValue)
            {
                if (IfPlaying.Value == true && zone != null && zone.State != EState.playing)
                {
                    logger.LogInformation("StepGroupOutputs: Skipping... (not playing)");
                    return false;
                }
            }
            // Use any Output Id from the Zone, which may be the preferred one of the Zone.
            string realOutputId = OutputId;
            if (zone != null && zone.Outputs != null && zone.Outputs.Length > 0)
            {
                realOutputId = zone.Outputs[0].OutputId;
            }
            logger.LogInformation("StepGroupOutputs: Grouping...");
            var outputIds = new string[] { realOutputId, OutputIdOther };
            await context.Automation.Transport().GroupOutputs(outputIds, context.CancellationToken);
            // Waits 500 ms after the request before reporting success; cancelling the macro during
            // the wait throws instead of returning.
            await System.Threading.Tasks.Task.Delay(500, context.CancellationToken);
            return true;
        }
    }
}
