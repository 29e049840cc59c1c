/*
 * Backs the triggers page by reading the shared Automation object when the page initializes, then
 * letting the user toggle, enable, add, edit and delete triggers and writing changes back through
 * Automation. Editing works on a copy held in editTrigger, with editTriggerType and editOutputIds
 * as companion state. _editTrigger fills that state, setTriggerType and the constraint methods
 * change the copy, and saveTrigger validates it and passes it to Automation.SaveTrigger.
 * cancelEditTrigger then clears the state. New triggers take the same path with a null Id, which
 * saveTrigger uses to tell a new trigger from an existing one.
 */
using macroon;
using Microsoft.AspNetCore.Components;
using macroon.automation;
using Microsoft.JSInterop;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Collections.Generic;

namespace roon_extension_macroon.Pages
{
    [Route("/triggers")]
    public partial class Triggers
    {
        [Inject]
        private IJSRuntime JsRuntime { get; set; } = null!;

        [Inject]
        private NavigationManager NavigationManager { get; set; } = null!;

        [Inject]
        private RoonExtensionProvider RoonExtensionProvider { get; set; } = null!;

        /// <summary>
        /// Stays null if the provider has none, and every action below then returns early.
        /// </summary>
        private Automation? automation = null;

        /// <summary>
        /// The trigger being edited, or null when no editor is open; it is a separate object from
        /// the stored trigger until saveTrigger hands it over.
        /// </summary>
        private Trigger? editTrigger = null;
        /// <summary>
        /// Holds the Name of the trigger class (TriggerAlarm, TriggerAutoPlay or
        /// TriggerIPDetection) that the editor shows.
        /// </summary>
        private string? editTriggerType = null;
        private List<string>? editOutputIds = null;
        /// <summary>
        /// "sel_constraint_select" marks that no constraint kind is chosen, so addConstraint does
        /// nothing.
        /// </summary>
        private string? editNextConstraint = null;

        protected override void OnInitialized()
        {
            this.automation = RoonExtensionProvider.Inst.Automation;
            this.editNextConstraint = "sel_constraint_select";
        }

        private void toggleTrigger(Trigger trigger)
        {
            trigger.Expanded = !trigger.Expanded;
        }

        /// <summary>
        /// Unlike toggling Expanded, a change to IsEnabled is persisted at once through
        /// Automation.Save.
        /// </summary>
        private void enableTrigger(Trigger trigger, bool enabled)
        {
            trigger.IsEnabled = enabled;

            if (automation != null)
            {
                automation.Save();
            }
        }

        /// <summary>
        /// Deletes the trigger open in the editor rather than one passed in, then closes the
        /// editor.
        /// </summary>
        private void deleteTrigger()
        {
            if (automation == null || automation.Triggers == null) return;
            if (this.editTrigger == null) return;

            automation.DeleteTrigger(this.editTrigger);

            cancelEditTrigger();

        }

        /// <summary>
        /// Needs at least one macro because a new trigger points at the first macro's Id. In the
        /// trial version, a list that already has 3 triggers blocks a fourth.
        /// </summary>
        private void addTrigger()
        {
            if (automation == null || automation.Triggers == null) return;

            if (automation.Macros == null || automation.Macros.Length == 0)
            {
                JsRuntime.InvokeVoidAsync("alert", $"\nDefine some macros first!");
                return;
            }

            if (RoonExtensionProvider.Inst.IsTrialVersion && automation.Triggers.Length >= 3)
            {
                JsRuntime.InvokeVoidAsync("alert", $"\nPlease support development before adding more triggers (see About page).\n\nThank you!");
                return;
            }

            Trigger addTrigger = new Trigger
            {
                MacroId = automation.Macros[0].Id,
                Alarm = new TriggerAlarm
                {
                    Time = "06:00"
                },
                Constraints = new Constraint[0]
            };
            // The new trigger has no Id, so _editTrigger skips its membership check and
            // saveTrigger later assigns a GUID.
            _editTrigger(addTrigger);
        }

        /// <summary>
        /// Opens the editor for an existing trigger or for a new one from addTrigger.
        /// </summary>
        private void _editTrigger(Trigger trigger)
        {
            if (automation == null || automation.Triggers == null) return;

            // An existing trigger must still be in the automation's list, otherwise the editor
            // stays closed.
            if (trigger.Id != null && !automation.Triggers.Contains(trigger)) return;

            if (RoonExtensionProvider.Inst.IsTrialVersion && automation.IsTriggerDisabled(trigger.Id))
            {
                JsRuntime.InvokeVoidAsync("alert", $"\nPlease support development before editing this triggers (see About page).\n\nThank you!");
                return;
            }

            var outputs = automation.Transport().Outputs;

            editOutputIds = outputs.Select(o => o.OutputId).ToList();

            // Serializing to JSON and back gives an independent copy, so edits can be cancelled
            // without touching the stored trigger.
            editTrigger = JsonConvert.DeserializeObject<Trigger>(JsonConvert.SerializeObject(trigger));
            if (editTrigger == null) return;

            // The kind is read from whichever of Alarm, AutoPlay and IPDetection is set first, in
            // that order.
            if (trigger.Alarm != null)
            {
                editTriggerType = typeof(TriggerAlarm).Name;
            }
            else if (trigger.AutoPlay != null)
            {
                editTriggerType = typeof(TriggerAutoPlay).Name;
            }
            else if (trigger.IPDetection != null)
            {
                editTriggerType = typeof(TriggerIPDetection).Name;
            }

            if (editTrigger.Constraints == null)
            {
                editTrigger.Constraints = new Constraint[0];
            }
        }

        /// <summary>
        /// Resets all editor state, including the constraint picker, so the next edit starts clean.
        /// </summary>
        private void cancelEditTrigger()
        {
            editTriggerType = null;
            editOutputIds = null;

            editTrigger = null;

            editNextConstraint = "sel_constraint_select";
        }

        /// <summary>
        /// Accepts "H:M" text whose parts parse as integers forming a valid hour 0-23 and minute
        /// 0-59. For example, "06:00" and "6:5" pass, while "25:00", "12:60" and "06:00:00" (three
        /// tokens) fail. The DateTime constructor does the range check by throwing.
        /// </summary>
        private bool isValidTime(string time)
        {
            if (string.IsNullOrEmpty(time)) return false;

            DateTime now = DateTime.Now;

            var tokens = time.Split(":", StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 2)
            {
                try
                {
                    int hr = int.Parse(tokens[0]);
                    int mt = int.Parse(tokens[1]);

                    DateTime t = new DateTime(now.Year, now.Month, now.Day, hr, mt, 0);
                    return true;
                }
                catch (Exception) { }
            }

            return false;
        }

        /// <summary>
        /// Any failed check returns without saving and leaves the editor open with its values.
        /// </summary>
        private void saveTrigger()
        {
            if (automation == null || editTrigger == null) return;
            if (automation.Triggers == null) return;

            if (editTrigger.Alarm != null)
            {
                if (editTrigger.Alarm.Time == null) return;
                if (!isValidTime(editTrigger.Alarm.Time)) return;
            }

            if (editTrigger.Constraints != null)
            {
                foreach(var c in editTrigger.Constraints)
                {
                    if (c.TimeSpan != null)
                    {
                        if (!string.IsNullOrEmpty(c.TimeSpan.After) && !isValidTime(c.TimeSpan.After)) return;
                        if (!string.IsNullOrEmpty(c.TimeSpan.Before) && !isValidTime(c.TimeSpan.Before)) return;
                    }
                }
            }

            if (editTrigger.DelaySeconds != null && editTrigger.DelaySeconds.HasValue)
            {
                // Negative delays are clamped to zero, so -5 becomes 0.
                if (editTrigger.DelaySeconds.Value < 0) editTrigger.DelaySeconds = 0;
            }

            if (editTrigger.DelayMilliSeconds != null && editTrigger.DelayMilliSeconds.HasValue)
            {
                if (editTrigger.DelayMilliSeconds.Value < 0) editTrigger.DelayMilliSeconds = 0;
            }

            if (editTrigger.IPDetection != null)
            {
                // Online and offline thresholds are raised to at least 15 seconds, so 10 becomes
                // 15.
                if (editTrigger.IPDetection.MinSecondsOffline < 15)
                    editTrigger.IPDetection.MinSecondsOffline = 15;

                if (editTrigger.IPDetection.MinSecondsOnline < 15)
                    editTrigger.IPDetection.MinSecondsOnline = 15;
            }

            // An existing Id must still be present in the list. If that trigger was removed
            // meanwhile, nothing is saved.
            if (editTrigger.Id != null)
            {
                var t = automation.Triggers.FirstOrDefault(t => t.Id != null && t.Id == editTrigger.Id);
                if (t == null) return;
            }
            else
            {
                editTrigger.Id = Guid.NewGuid().ToString();
            }

            automation.SaveTrigger(editTrigger);

            cancelEditTrigger();
        }

        /// <summary>
        /// Clears all three kind objects first, so at most one is set afterwards, and fills in
        /// defaults for the chosen kind. An unknown type name leaves all three null.
        /// </summary>
        private void setTriggerType(string type)
        {
            if (editTrigger == null) return;

            this.editTriggerType = type;

            editTrigger.Alarm = null;
            editTrigger.AutoPlay = null;
            editTrigger.IPDetection = null;

            if (type == typeof(TriggerAlarm).Name)
            {
                editTrigger.Alarm = new TriggerAlarm
                {
                    Time = "00:00"
                };
            }
            else if (type == typeof(TriggerAutoPlay).Name)
            {
                editTrigger.AutoPlay = new TriggerAutoPlay
                {
                    OutputId = this.editOutputIds?.FirstOrDefault()
                };
            }
            else if (type == typeof(TriggerIPDetection).Name)
            {
                editTrigger.IPDetection = new TriggerIPDetection
                {
                    IP = "0.0.0.0",
                    MinSecondsOnline = 20,
                    MinSecondsOffline = 20,
                    TriggerOffline = false
                };
            }
        }

        /// <summary>
        /// Constraints is an array, so it goes through a list to drop the first matching entry and
        /// is then replaced.
        /// </summary>
        private void deleteConstraint(Constraint constraint)
        {
            if (editTrigger == null || editTrigger.Constraints == null) return;

            List<Constraint> listOfConstraints = editTrigger.Constraints.ToList();
            listOfConstraints.Remove(constraint);
            editTrigger.Constraints = listOfConstraints.ToArray();
        }

        private void addConstraint()
        {
            // Nothing happens until a real kind is picked and an editor is open.
            if (editNextConstraint == null || editNextConstraint == "sel_constraint_select") return;
            if (editTrigger == null || editTrigger.Constraints == null) return;

            List<Constraint> listOfConstraints = editTrigger.Constraints.ToList();

            if (editNextConstraint == "sel_constraint_weekday")
            {
                listOfConstraints.Add(new Constraint { WeekDay = new ConstraintWeekDay() });
            }
            else if (editNextConstraint == "sel_constraint_timespan")
            {
                listOfConstraints.Add(new Constraint { TimeSpan = new ConstraintTimeSpan { After = "00:00", Before = "23:59" } });
            }
            else if (editNextConstraint == "sel_constraint_output_online" && editOutputIds != null)
            {
                // New output constraints default to the first known output, or none while that list
                // is empty.
                listOfConstraints.Add(new Constraint { OutputOnline = new ConstraintOutputOnline { OutputId = editOutputIds.FirstOrDefault() } });
            }

            // The picker is reset even when nothing was added, for example an output constraint
            // while editOutputIds is null.
            editTrigger.Constraints = listOfConstraints.ToArray();
            editNextConstraint = "sel_constraint_select";
        }
    }
}
