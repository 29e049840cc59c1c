/*
 * Macro step kinds, each a JSON-serialisable set of optional settings plus a Run that mostly
 * issues one transport command for an output and then pauses briefly before returning. Run returns
 * false without sending anything when a required setting is null, and true otherwise. Title and
 * Description are JSON-ignored display text that turn output ids into names through the global
 * extension provider. Awaits given the context's cancellation token throw when it is cancelled,
 * and no Run catches that. Only the relative volume step reads current output state, using it to
 * clamp the target and optionally ramp toward it over time.
 */
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RoonApiLib;

namespace macroon.automation
{
    public class MacroStepVolume : IMacroStep
    {
        /// <summary>
        /// Titles use non-breaking spaces, so a title is never wrapped across lines when displayed.
        /// </summary>
        [JsonIgnore]
        public string Title => "Set\u00A0Volume";
        [JsonIgnore]
        public string Description => $"Output = {RoonExtensionProvider.Inst.Automation.DisplayNameByOutputId(OutputId ?? "")}, Value = {Value}";
        public string OutputId { get; set; }
        public float? Value { get; set; }
        public async Task<bool> Run(MacroRunContext context, ILogger logger)
        {
            // Both settings are required; Value goes to ChangeVolume as an absolute level with no
            // clamping against the output's range.
            if (OutputId == null || Value == null) return false;

            logger.LogInformation($"StepVolume: OutputId = {OutputId}, Value = {Value}");

            await context.Automation.Transport().ChangeVolume(OutputId, RoonApiTransport.EVolumeMode.absolute, Value!.Value, context.CancellationToken);
            // Fixed 200 ms pause after the command; cancelling the token ends it with an exception
            // rather than a false result.
            await Task.Delay(200, context.CancellationToken);
            return true;
        }
    }

    public class MacroStepVolumeRelative : IMacroStep
    {
        [JsonIgnore]
        public string Title => "Set\u00A0Volume\u00A0Relative";
        [JsonIgnore]
        public string Description => $"Output = {RoonExtensionProvider.Inst.Automation.DisplayNameByOutputId(OutputId ?? "")}, Value = {Value}, DurationSeconds = {DurationSeconds}";
        public string OutputId { get; set; }
        public float? Value { get; set; }
        public float? Min { get; set; }
        public float? Max { get; set; }
        public int? DurationSeconds { get; set; }
        public async Task<bool> Run(MacroRunContext context, ILogger logger)
        {
            if (OutputId == null || Value == null) return false;

            logger.LogInformation($"StepVolumeRelative: OutputId = {OutputId}, Value = {Value}, DurationSeconds = {DurationSeconds}");

            // Without an output or volume information there is nothing to read or clamp against,
            // so the step fails.
            var output = context.Automation.Transport().OutputByOutputId(OutputId);
            if (output == null || output.Volume == null) return false;

            // Target is the current level plus Value, clamped first to the optional Min and Max,
            // then to the output's own range, so the output's limits win. Example: current 40,
            // Value -15, Min 30, range 0..100 gives 30.
            var valueStart = output.Volume.Value;
            var valueStop = output.Volume.Value + Value!.Value;
            if (Min != null)
            {
                if (valueStop < Min.Value) valueStop = Min.Value;
            }
            if (Max != null)
            {
                if (valueStop > Max.Value) valueStop = Max.Value;
            }
            if (valueStop < output.Volume.Min) valueStop = output.Volume.Min;
            if (valueStop > output.Volume.Max) valueStop = output.Volume.Max;

            // When clamping leaves the level unchanged no command is sent, but the trailing pause
            // still runs and the step succeeds.
            if (valueStart != valueStop)
            {
                // Ramping needs a positive duration and a positive volume step; otherwise the
                // target is set in one command.
                if (DurationSeconds != null && DurationSeconds.Value > 0 && output.Volume.Step > 0)
                {
                    // One command per volume step, rounded, and at least one. Example: 20 to 30 with
                    // step 1 gives 10 commands; over 10 s that is 1000 ms apart.
                    int steps = Math.Max(1, (int)(0.5 + (Math.Abs(valueStop - valueStart) / output.Volume.Step)));
                    // Integer milliseconds between commands. If they would come faster than every
                    // 500 ms, the count is recomputed as one per 500 ms. Example: 0 to 40, step 1,
                    // 5 s gives 40 steps at 125 ms, so it becomes 10 steps at 500 ms.
                    int delay = 1000 * DurationSeconds.Value / steps;
                    if (delay < 500)
                    {
                        steps = 1000 * DurationSeconds.Value / 500;
                        delay = 1000 * DurationSeconds.Value / steps;
                    }
                    for (int n = 1; n <= steps; ++n)
                    {
                        // Linear interpolation toward the target, snapped to the nearest multiple
                        // of the volume step, with halves rounded away from zero. Example: 20 to
                        // 30 in 4 steps of size 1 gives 22.5, sent as 23; the last iteration
                        // reaches the target exactly.
                        float value = valueStart + (valueStop - valueStart) * n / steps;
                        if (value >= 0) value = (int)((value / output.Volume.Step) + 0.5f) * output.Volume.Step;
                        else value = (int)((value / output.Volume.Step) - 0.5f) * output.Volume.Step;
                        // The wait comes before each command, so the first change lands after one
                        // interval and the last at about DurationSeconds.
                        await Task.Delay(delay, context.CancellationToken);
                        await context.Automation.Transport().ChangeVolume(OutputId, RoonApiTransport.EVolumeMode.absolute, value, context.CancellationToken);
                    }
                }
                else
                {
                    // No usable duration or step size: jump straight to the clamped target.
                    await context.Automation.Transport().ChangeVolume(OutputId, RoonApiTransport.EVolumeMode.absolute, valueStop, context.CancellationToken);
                }
            }

            await Task.Delay(200, context.CancellationToken);
            return true;
        }
    }

    public class MacroStepUngroupOutputs : IMacroStep
    {
        [JsonIgnore]
        public string Title => "Ungroup\u00A0Outputs";
        [JsonIgnore]
        public string Description => $"OutputToBeRemoved = {RoonExtensionProvider.Inst.Automation.DisplayNameByOutputId(OutputId ?? "")}, All = {All}";
        public string OutputId { get; set; }
        public bool All { get; set; }
        public async Task<bool> Run(MacroRunContext context, ILogger logger)
        {
            // OutputId names the output to take out; All is passed to the transport unchanged.
            if (OutputId == null) return false;

            logger.LogInformation($"StepUngroupOutputs: OutputId = {OutputId}, All = {All}");

            await context.Automation.Transport().UngroupOutputs(OutputId, All, context.CancellationToken);
            // Grouping changes are followed by 500 ms here and in the transfer step, against 200
            // ms after single-output commands.
            await Task.Delay(500, context.CancellationToken);
            return true;
        }
    }

    public class MacroStepTransferZone : IMacroStep
    {
        [JsonIgnore]
        public string Title => "Transfer\u00A0Zone";
        [JsonIgnore]
        public string Description => $"OutputFrom = {RoonExtensionProvider.Inst.Automation.DisplayNameByOutputId(OutputIdFrom ?? "")}, OutputTo = {RoonExtensionProvider.Inst.Automation.DisplayNameByOutputId(OutputIdTo ?? "")}";
        public string OutputIdFrom { get; set; }
        public string OutputIdTo { get; set; }
        public async Task<bool> Run(MacroRunContext context, ILogger logger)
        {
            // Both the source and destination output ids are required.
            if (OutputIdFrom == null || OutputIdTo == null) return false;

            logger.LogInformation($"StepTransferZone: OutputIdFrom = {OutputIdFrom}, OutputIdTo = {OutputIdTo}");
            
            await context.Automation.Transport().TransferZone(OutputIdFrom, OutputIdTo, context.CancellationToken);
            await Task.Delay(500, context.CancellationToken);
            return true;
        }
    }

    public class MacroStepWait : IMacroStep
    {
        [JsonIgnore]
        public string Title => "Wait";
        [JsonIgnore]
        public string Description => $"DelaySeconds = { DelaySeconds }, DelayMilliSeconds = { DelayMilliSeconds }";
        public int? DelayMilliSeconds { get; set; }
        public int? DelaySeconds { get; set; }
        public async Task<bool> Run(MacroRunContext context, ILogger logger)
        {
            // Both delays are optional and add up, milliseconds first, then seconds: 500 ms and 2
            // s wait 2.5 s. With neither set the step succeeds at once.
            if (DelayMilliSeconds != null)
            {
                logger.LogInformation($"StepWait: DelayMilliSeconds = {DelayMilliSeconds}");
                await Task.Delay(DelayMilliSeconds.Value, context.CancellationToken);
            }
            if (DelaySeconds != null)
            {
                logger.LogInformation($"StepWait: DelaySeconds = {DelaySeconds}");
                await Task.Delay(DelaySeconds.Value * 1000, context.CancellationToken);
            }
            return true;
        }
    }

    public class MacroStepStandby : IMacroStep
    {
        [JsonIgnore]
        public string Title => "Standby";
        [JsonIgnore]
        public string Description => $"Output = {RoonExtensionProvider.Inst.Automation.DisplayNameByOutputId(OutputId ?? "")}";
        public string OutputId { get; set; }
        public async Task<bool> Run(MacroRunContext context, ILogger logger)
        {
            if (OutputId == null) return false;

            logger.LogInformation($"StepStandby: OutputId = {OutputId}");

            // The standby request carries only the output id.
            var rs = new RoonApiTransport.RoonStandby()
            {
                OutputId = OutputId
            };
            await context.Automation.Transport().Standby(rs, context.CancellationToken);
            await Task.Delay(200, context.CancellationToken);
            return true;
        }
    }

    public class MacroStepRoonRadio : IMacroStep
    {
        [JsonIgnore]
        public string Title => "Roon\u00A0Radio";
        [JsonIgnore]
        public string Description => $"Output = {RoonExtensionProvider.Inst.Automation.DisplayNameByOutputId(OutputId ?? "")}, TurnOn = {TurnOn ?? false}";
        public string OutputId { get; set; }
        public bool? TurnOn { get; set; }
        public async Task<bool> Run(MacroRunContext context, ILogger logger)
        {
            if (OutputId == null) return false;

            logger.LogInformation($"StepRoonRadio: OutputId = {OutputId}, TurnOn = {TurnOn ?? false}");
            
            // A null TurnOn is sent as off. This call gets no cancellation token; only the pause
            // after it does.
            await context.Automation.Transport().ChangeSettings(OutputId, null, TurnOn ?? false);
            await Task.Delay(200, context.CancellationToken);
            return true;
        }
    }

    public class MacroStepStop : IMacroStep
    {
        [JsonIgnore]
        public string Title => "Stop";
        [JsonIgnore]
        public string Description => $"Output = {RoonExtensionProvider.Inst.Automation.DisplayNameByOutputId(OutputId ?? "")}";
        public string OutputId { get; set; }
        public async Task<bool> Run(MacroRunContext context, ILogger logger)
        {
            if (OutputId == null) return false;

            logger.LogInformation($"StepStop: OutputId = {OutputId}");

            // Sends the transport's stop control for the output with the context token.
            await context.Automation.Transport().Control(OutputId, RoonApiTransport.EControl.stop, context.CancellationToken);
            await Task.Delay(200, context.CancellationToken);
            return true;
        }
    }
}
