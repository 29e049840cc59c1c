/*
 * Wraps one macro step stored as a set of nullable step-kind properties, normally with one of them
 * filled in from JSON. Title and Description forward to the first filled property in declaration
 * order, while Run awaits every filled property in that same order. After each inner step, Run
 * records that step in the shared MacroRunContext as LastStep. At the end it stores the overall
 * result in LastStepResult, so a later step can see what ran just before it, as
 * MacroStepGroupOutputs does.
 */
using Newtonsoft.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace macroon.automation
{
    public class MacroStep : IMacroStep
    {
        /// <summary>
        /// Each property is one step kind, and the one that is not null decides what this step
        /// does. They are plain settable properties so the JSON serializer can fill them from a
        /// stored macro.
        /// </summary>
        public MacroStepVolume? Volume { get; set; }
        public MacroStepVolumeRelative? VolumeRelative { get; set; }
        public MacroStepWait? Wait { get; set; }
        public MacroStepPlay? Play { get; set; }
        public MacroStepPlayRadio? PlayRadio { get; set; }
        public MacroStepPlayQueue? PlayQueue { get; set; }
        public MacroStepPlayPlaylist? PlayPlaylist { get; set; }
        public MacroStepPlayTag? PlayTag { get; set; }
        public MacroStepMacro? Macro { get; set; }
        public MacroStepPause? Pause { get; set; }
        public MacroStepPlayPause? PlayPause { get; set; }
        public MacroStepNext? Next { get; set; }
        public MacroStepPrevious? Previous { get; set; }
        public MacroStepStop? Stop { get; set; }
        public MacroStepStandby? Standby { get; set; }
        public MacroStepGroupOutputs? GroupOutputs { get; set; }
        public MacroStepUngroupOutputs? UngroupOutputs { get; set; }
        public MacroStepTransferZone? TransferZone { get; set; }
        public MacroStepRoonRadio? RoonRadio { get; set; }

        /// <summary>
        /// JsonIgnore keeps this computed value out of the serialized macro; it is derived from the
        /// step properties and has no setter to read back into.
        /// </summary>
        [JsonIgnore]
        public string Title
        {
            get
            {
                // Checks run in declaration order and stop at the first non-null step, so if
                // Volume and Wait were both set, the Volume title would be shown.
                if (Volume != null) return Volume.Title;
                if (VolumeRelative != null) return VolumeRelative.Title;
                if (Wait != null) return Wait.Title;
                if (Play != null) return Play.Title;
                if (PlayRadio != null) return PlayRadio.Title;
                if (PlayQueue != null) return PlayQueue.Title;
                if (PlayPlaylist != null) return PlayPlaylist.Title;
                if (PlayTag != null) return PlayTag.Title;
                if (Macro != null) return Macro.Title;
                if (Pause != null) return Pause.Title;
                if (PlayPause != null) return PlayPause.Title;
                if (Next != null) return Next.Title;
                if (Previous != null) return Previous.Title;
                if (Stop != null) return Stop.Title;
                if (Standby != null) return Standby.Title;
                if (GroupOutputs != null) return GroupOutputs.Title;
                if (UngroupOutputs != null) return UngroupOutputs.Title;
                if (TransferZone != null) return TransferZone.Title;
                if (RoonRadio != null) return RoonRadio.Title;
                // A step with no kind set shows an empty title instead of throwing.
                return string.Empty;
            }
        }

        [JsonIgnore]
        public string Description
        {
            get
            {
                // Uses the same order as Title, so the title and description always come from the
                // same inner step.
                if (Volume != null) return Volume.Description;
                if (VolumeRelative != null) return VolumeRelative.Description;
                if (Wait != null) return Wait.Description;
                if (Play != null) return Play.Description;
                if (PlayRadio != null) return PlayRadio.Description;
                if (PlayQueue != null) return PlayQueue.Description;
                if (PlayPlaylist != null) return PlayPlaylist.Description;
                if (PlayTag != null) return PlayTag.Description;
                if (Macro != null) return Macro.Description;
                if (Pause != null) return Pause.Description;
                if (PlayPause != null) return PlayPause.Description;
                if (Next != null) return Next.Description;
                if (Previous != null) return Previous.Description;
                if (Stop != null) return Stop.Description;
                if (Standby != null) return Standby.Description;
                if (GroupOutputs != null) return GroupOutputs.Description;
                if (UngroupOutputs != null) return UngroupOutputs.Description;
                if (TransferZone != null) return TransferZone.Description;
                if (RoonRadio != null) return RoonRadio.Description;
                return string.Empty;
            }
        }

        /// <summary>
        /// Unlike Title, this does not stop at the first match: every non-null step kind is awaited
        /// one after another, and the returned value is the result of the last one run. An
        /// exception from an inner step, including cancellation, leaves the method before
        /// LastStepResult is written.
        /// </summary>
        public async Task<bool> Run(MacroRunContext context, ILogger logger)
        {
            // Stays false when no step kind is set, so an empty step counts as failed and LastStep
            // keeps its previous value.
            bool success = false;
            if (Volume != null)
            {
                success = await Volume.Run(context, logger);
                // LastStep is written only after the inner Run finishes, so while a step runs,
                // context.LastStep still points at the step before it; MacroStepGroupOutputs reads
                // it that way to detect a repeated grouping.
                context.LastStep = Volume;
            }
            if (VolumeRelative != null)
            {
                success = await VolumeRelative.Run(context, logger);
                context.LastStep = VolumeRelative;
            }
            if (Wait != null)
            {
                success = await Wait.Run(context, logger);
                context.LastStep = Wait;
            }
            if (Play != null)
            {
                success = await Play.Run(context, logger);
                context.LastStep = Play;
            }
            if (PlayRadio != null)
            {
                success = await PlayRadio.Run(context, logger);
                context.LastStep = PlayRadio;
            }
            if (PlayQueue != null)
            {
                success = await PlayQueue.Run(context, logger);
                context.LastStep = PlayQueue;
            }
            if (PlayPlaylist != null)
            {
                success = await PlayPlaylist.Run(context, logger);
                context.LastStep = PlayPlaylist;
            }
            if (PlayTag != null)
            {
                success = await PlayTag.Run(context, logger);
                context.LastStep = PlayTag;
            }
            if (Macro != null)
            {
                success = await Macro.Run(context, logger);
                context.LastStep = Macro;
            }
            if (Pause != null)
            {
                success = await Pause.Run(context, logger);
                context.LastStep = Pause;
            }
            if (PlayPause != null)
            {
                success = await PlayPause.Run(context, logger);
                context.LastStep = PlayPause;
            }
            if (Next != null)
            {
                success = await Next.Run(context, logger);
                context.LastStep = Next;
            }
            if (Previous != null)
            {
                success = await Previous.Run(context, logger);
                context.LastStep = Previous;
            }
            if (Stop != null)
            {
                success = await Stop.Run(context, logger);
                context.LastStep = Stop;
            }
            if (Standby != null)
            {
                success = await Standby.Run(context, logger);
                context.LastStep = Standby;
            }
            if (GroupOutputs != null)
            {
                success = await GroupOutputs.Run(context, logger);
                context.LastStep = GroupOutputs;
            }
            if (UngroupOutputs != null)
            {
                success = await UngroupOutputs.Run(context, logger);
                context.LastStep = UngroupOutputs;
            }
            if (TransferZone != null)
            {
                success = await TransferZone.Run(context, logger);
                context.LastStep = TransferZone;
            }
            if (RoonRadio != null)
            {
                success = await RoonRadio.Run(context, logger);
                context.LastStep = RoonRadio;
            }
            // The result is stored on the context as well as returned, so the next step can pair
            // LastStep with whether it succeeded.
            context.LastStepResult = success;
            return success;
        }
    }
}
