/*
 * Holds the conditions a trigger can be limited by and evaluates them against the present moment.
 * Constraint is the stored wrapper: one of its four properties is expected to be set, and Title,
 * Description and IsMet forward to it. The output, time span and weekday kinds are answered at
 * once from the transport's zone lookup or the local clock and returned as completed tasks. Title
 * and Description are for display only and are kept out of the JSON.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace macroon.automation
{
    public class Constraint : IConstraint
    {
        public ConstraintOutputOnline? OutputOnline { get; set; }
        public ConstraintTimeSpan? TimeSpan { get; set; }
        public ConstraintWeekDay? WeekDay { get; set; }
        public ConstraintZoneState? ZoneState { get; set; }

        /// <summary>
        /// Only one of the four constraint kinds is expected; if several are set, the first
        /// non-null in this order wins.
        /// </summary>
        [JsonIgnore]
        public string Title => 
            OutputOnline != null ? OutputOnline.Title :
            TimeSpan != null ? TimeSpan.Title : 
            WeekDay != null ? WeekDay.Title : 
            ZoneState != null ? ZoneState.Title :
            string.Empty;
        /// <summary>
        /// Follows the same precedence as Title, so the name and the text shown come from the same
        /// kind.
        /// </summary>
        [JsonIgnore]
        public string Description =>
            OutputOnline != null ? OutputOnline.Description :
            TimeSpan != null ? TimeSpan.Description :
            WeekDay != null ? WeekDay.Description :
            ZoneState != null ? ZoneState.Description :
            string.Empty;

        /// <summary>
        /// Same precedence again; a constraint with no kind set is never met.
        /// </summary>
        public Task<bool> IsMet(Automation automation, CancellationToken cancellationToken, ILogger logger)
        {
            if (OutputOnline != null)
                return OutputOnline.IsMet(automation, cancellationToken, logger);
            if (TimeSpan != null)
                return TimeSpan.IsMet(automation, cancellationToken, logger);
            if (WeekDay != null)
                return WeekDay.IsMet(automation, cancellationToken, logger);
            if (ZoneState != null)
                return ZoneState.IsMet(automation, cancellationToken, logger);
            return Task.FromResult(false);
        }
    }

    public class ConstraintOutputOnline : IConstraint
    {
        public string? OutputId { get; set; }

        [JsonIgnore]
        public string Title => "Output\u00A0Online";
        /// <summary>
        /// Names the output through the shared provider's Automation rather than an instance passed
        /// in; an unset OutputId is looked up as an empty Id.
        /// </summary>
        [JsonIgnore]
        public string Description => "Output = " + RoonExtensionProvider.Inst.Automation.DisplayNameByOutputId(OutputId??"");

        /// <summary>
        /// Met when the transport currently maps the output to a zone; a null OutputId is never
        /// met.
        /// </summary>
        public Task<bool> IsMet(Automation automation, CancellationToken cancellationToken, ILogger logger)
        {
            if(OutputId == null)return Task.FromResult(false);

            var z = automation.Transport().ZoneByOutputId(OutputId);
            return Task.FromResult(z != null);
        }
    }

    public class ConstraintTimeSpan : IConstraint
    {
        public string? Before { get; set; } = null; // ("16:22")
        public string? After { get; set; } = null; // ("13:17")

        [JsonIgnore]
        public string Title => "Timespan";
        [JsonIgnore]
        public string Description => $"After = { before_after().After?.ToShortTimeString() }, Before = { before_after().Before?.ToShortTimeString() }";
        
        /// <summary>
        /// Parses each "H:M" string onto today's date in local time, so "7:05" becomes 07:05 today.
        /// A value without exactly two parts, such as "16:22:00", or with a non-number or
        /// out-of-range hour or minute, silently yields null for that end.
        /// </summary>
        private (DateTime? Before, DateTime? After) before_after()
        {
            var now = DateTime.Now;
            DateTime? dateTimebefore = null;
            if (Before != null)
            {
                var parts = Before.Split(':', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2)
                {
                    try
                    {
                        var hour = int.Parse(parts[0]);
                        var minute = int.Parse(parts[1]);
                        dateTimebefore = new DateTime(now.Year, now.Month, now.Day, hour, minute, 0);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            DateTime? dateTimeAfter = null;
            if (After != null)
            {
                var parts = After.Split(':', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2)
                {
                    try
                    {
                        var hour = int.Parse(parts[0]);
                        var minute = int.Parse(parts[1]);
                        dateTimeAfter = new DateTime(now.Year, now.Month, now.Day, hour, minute, 0);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return (dateTimebefore, dateTimeAfter);
        }

        /// <summary>
        /// Both strings null is never met. A single end gives an open interval, and when After is
        /// earlier than Before the window is After up to but not including Before. Otherwise the
        /// window wraps past midnight: After 22:00 and Before 06:00 are met at 23:30 and 03:00 but
        /// not at 12:00, and equal times are met all day.
        /// </summary>
        public Task<bool> IsMet(Automation automation, CancellationToken cancellationToken, ILogger logger)
        {
            if (Before == null && After == null)
                return Task.FromResult(false);

            var now = DateTime.Now;
            var (dateTimebefore, dateTimeAfter) = before_after();

            if (dateTimebefore != null && dateTimeAfter == null)
            {
                // "before X o'clock"
                return Task.FromResult(now < dateTimebefore);
            }
            // The range cases below apply only when both ends parsed. If a set string failed to
            // parse, the final comparison involves a null end and is false, so an unparsable
            // Before with no After is not met.
            if (dateTimebefore == null && dateTimeAfter != null)
            {
                // "after Y o'clock"
                return Task.FromResult(now >= dateTimeAfter);
            }
            else if(dateTimeAfter!=null && dateTimebefore != null && dateTimeAfter < dateTimebefore)
            {
                // "between Y and X o'clock"
                return Task.FromResult(now >= dateTimeAfter && now < dateTimebefore);
            }
            // "after Y" or before X"
            return Task.FromResult(now >= dateTimeAfter || now < dateTimebefore);
        }
    }

    public class ConstraintWeekDay : IConstraint
    {
        public bool? Sunday { get; set; }
        public bool? Monday { get; set; }
        public bool? Tuesday { get; set; }
        public bool? Wednesday { get; set; }
        public bool? Thursday { get; set; }
        public bool? Friday { get; set; }
        public bool? Saturday { get; set; }

        [JsonIgnore]
        public string Title => "Weekday";
        [JsonIgnore]
        public string Description
        {
            get
            {
                // Lists chosen days Monday first and Sunday last, joined by ", " with the leading
                // separator cut off: Monday and Friday give "Monday, Friday"; no chosen day gives
                // "None".
                var txt = "";
                if(Monday!=null)if (Monday.Value)txt += ", Monday";
                if(Tuesday!=null)if (Tuesday.Value)txt += ", Tuesday";
                if(Wednesday!=null)if (Wednesday.Value) txt += ", Wednesday";
                if(Thursday!=null)if (Thursday.Value)txt += ", Thursday";
                if(Friday!=null)if (Friday.Value)txt += ", Friday";
                if(Saturday!=null)if (Saturday.Value)txt += ", Saturday";
                if(Sunday!=null)if (Sunday.Value)txt += ", Sunday";
                if (string.IsNullOrEmpty(txt))
                    txt = "None";
                else
                    txt = txt.Substring(2);
                return txt;
            }
        }

        /// <summary>
        /// Uses the local day of the week; a day left null counts as not chosen, so a weekday
        /// constraint with no day set is never met.
        /// </summary>
        public Task<bool> IsMet(Automation automation, CancellationToken cancellationToken, ILogger logger)
        {
            switch (DateTime.Now.DayOfWeek)
            {
                case DayOfWeek.Sunday: return Task.FromResult(Sunday != null && Sunday.Value);
                case DayOfWeek.Monday: return Task.FromResult(Monday != null && Monday.Value);
                case DayOfWeek.Tuesday: return Task.FromResult(Tuesday != null && Tuesday.Value);
                case DayOfWeek.Wednesday: return Task.FromResult(Wednesday != null && Wednesday.Value);
                case DayOfWeek.Thursday: return Task.FromResult(Thursday != null && Thursday.Value);
                case DayOfWeek.Friday: return Task.FromResult(Friday != null && Friday.Value);
                case DayOfWeek.Saturday: return Task.FromResult(Saturday != null && Saturday.Value);
                default: return Task.FromResult(false);
            }
        }
    }
}
