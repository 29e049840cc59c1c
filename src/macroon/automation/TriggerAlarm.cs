/*
 * Daily time-of-day trigger: Time holds hour and minute separated by a colon in local time, and
 * IsTriggered fires when polled within the minute starting at that time today. lastAlarm latches
 * after firing, so later polls return false; the first poll more than five minutes past the alarm
 * clears it, rearming the trigger for the next day. A time that fails to parse never fires and
 * leaves Description as plain "Alarm". Work does nothing, so firing depends on the caller polling
 * at least once inside that minute.
 */
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace macroon.automation
{
    public class TriggerAlarm : ITrigger
    {
        private DateTime? lastAlarm;

        public string Time { get; set; }
        [JsonIgnore] public string Description
        {
            get
            {
                var desc = "Alarm";
                var dt = datetime();
                if (dt != null)
                {
                    desc += " (" + dt.Value.ToShortTimeString() + ")";
                }
                return desc;
            }
        }

        private DateTime? datetime()
        {
            if (Time != null)
            {
                // Exactly two non-empty parts are needed. "7:30" gives today at 07:30, while
                // "25:00" or "7:xx" throws, is caught and yields null.
                var timeparts = Time.Split(':', StringSplitOptions.RemoveEmptyEntries);
                if (timeparts.Length == 2)
                {
                    try
                    {
                        var now = DateTime.Now;
                        var hour = int.Parse(timeparts[0]);
                        var minute = int.Parse(timeparts[1]);
                        return new DateTime(now.Year, now.Month, now.Day, hour, minute, 0);
                    }
                    catch (Exception) {}
                }
            }
            return null;
        }

        public bool IsTriggered()
        {
            // A poll that clears the latch returns false without checking the time; the next poll
            // can fire again.
            if (Time != null && lastAlarm == null)
            {
                var timeparts = Time.Split(':', StringSplitOptions.RemoveEmptyEntries);
                if (timeparts.Length == 2)
                {
                    try
                    {
                        var now = DateTime.Now;
                        var hour = int.Parse(timeparts[0]);
                        var minute = int.Parse(timeparts[1]);
                        var alarm = new DateTime(now.Year, now.Month, now.Day, hour, minute, 0);
                        // The firing window is from the alarm time up to, but not including, one
                        // minute later.
                        if (now >= alarm && now < alarm.AddMinutes(1))
                        {
                            lastAlarm = alarm;
                            return true;
                        }
                    }
                    catch (Exception) {}
                }
            }
            else if (lastAlarm != null)
            {
                var now = DateTime.Now;
                if (now > lastAlarm.Value.AddMinutes(5))
                {
                    lastAlarm = null;
                }
            }
            return false;
        }

        public Task Work(CancellationToken cancellationToken, ILogger logger)
        {
            return Task.CompletedTask;
        }
    }
}
