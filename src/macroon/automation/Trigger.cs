/*
 * Configured trigger combining up to three sources (AutoPlay, IP detection, alarm) with
 * constraints that gate execution. Description and IsTriggered use the first non-null source in
 * that fixed order, while Work awaits every non-null source in turn, so a source whose Work loops
 * until cancelled holds back those after it. Any exception from Work, cancellation included, is
 * swallowed. Enabled is nullable for JSON and read as true when absent.
 */
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace macroon.automation
{
    public class Trigger : ITrigger
    {
        public string Id { get; set; }
        public string MacroId { get; set; }
        public int? DelayMilliSeconds { get; set; }
        public int? DelaySeconds { get; set; }
        public bool? Enabled { get; set; }
        public TriggerAutoPlay AutoPlay { get; set; }
        public TriggerIPDetection IPDetection { get; set; }
        public TriggerAlarm Alarm { get; set; }
        public Constraint[] Constraints { get; set; }
        [JsonIgnore] public bool IsEnabled
        {
            get => Enabled ?? true;
            set => Enabled = value;
        }
        [JsonIgnore] public bool Expanded { get; set; }
        [JsonIgnore] public string Description
        {
            get
            {
                var desc = "";
                if (AutoPlay != null)
                {
                    desc = AutoPlay.Description;
                }
                else if (IPDetection != null)
                {
                    desc = IPDetection.Description;
                }
                else if (Alarm != null)
                {
                    desc = Alarm.Description;
                }
                return desc;
            }
        }

        public bool IsTriggered()
        {
            // With AutoPlay set the result is always false, because its IsTriggered is constant
            // false, even when IP detection or an alarm is also configured.
            if (AutoPlay != null) return AutoPlay.IsTriggered();
            if (IPDetection != null) return IPDetection.IsTriggered();
            return Alarm != null && Alarm.IsTriggered();
        }

        public async Task Work(CancellationToken cancellationToken, ILogger logger)
        {
            try
            {
                if (AutoPlay != null) await AutoPlay.Work(cancellationToken, logger);
                if (IPDetection != null) await IPDetection.Work(cancellationToken, logger);
                if (Alarm != null) await Alarm.Work(cancellationToken, logger);
            }
            catch (Exception) {}
        }

        /// <summary>
        /// Every constraint must hold, checked in array order and stopping at the first that fails;
        /// a null or empty array allows execution.
        /// </summary>
        public async Task<bool> CanExecute(Automation automation, CancellationToken cancellationToken, ILogger logger)
        {
            if (Constraints != null && Constraints.Length != 0)
            {
                foreach (var constraint in Constraints)
                {
                    if (!await constraint.IsMet(automation, cancellationToken, logger)) return false;
                }
            }
            return true;
        }
    }
}
