/*
 * Holds the macros, triggers and lookups that make up the automation setup, keeps them as indented
 * JSON in data/automation.json, and runs them against the Roon transport and browse services. Load
 * reads the file and starts one Work task per trigger under a shared cancellation source. Trigger
 * edits save the file and then rebuild those tasks in the background through restartTriggerTasks.
 * AutoPlay and CheckTrigger pick matching triggers and start RunTrigger without awaiting it.
 * RunTrigger checks enabled state, trial limits and the trigger's own conditions, waits its
 * configured delays and hands over to RunMacro. Display names for macros and outputs are cached in
 * Lookups, and trial builds accept only the first three macros and triggers by array position.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RoonApiLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace macroon.automation
{
    public class Automation
    {
        /// <summary>
        /// Adds and deletes build a new array and assign it rather than changing the existing one
        /// in place.
        /// </summary>
        public Macro[]? Macros { get; set; }
        public Trigger[]? Triggers { get; set; }
        public Lookup[]? Lookups { get; set; }

        /// <summary>
        /// Raised with the macro Id just before and just after a run in RunMacro; the after event
        /// fires even when the run threw, since exceptions are swallowed there.
        /// </summary>
        public event Action<string>? BeforeRunMacro;
        public event Action<string>? AfterRunMacro;

        private readonly RoonApiTransport transport;
        private readonly RoonApiBrowse browse;
        private readonly Microsoft.Extensions.Logging.ILogger logger;

        /// <summary>
        /// Shared by all trigger Work tasks; Cancel signals and disposes it, and
        /// restartTriggerTasks replaces it with a fresh one.
        /// </summary>
        private CancellationTokenSource ctsCancel = new CancellationTokenSource();
        /// <summary>
        /// Holds the tasks returned by Trigger.Work; Cancel awaits them, so it returns only once
        /// every trigger loop has ended.
        /// </summary>
        private List<Task> triggerTasks = new List<Task>();
        private object lockTriggerTasks = new object();
        /// <summary>
        /// Set while a restart is in progress; it is checked and claimed under lockTriggerTasks so
        /// only one restart proceeds at a time.
        /// </summary>
        private bool restartingTriggerTasks;

        public Automation(RoonApiTransport transport, RoonApiBrowse browse, Microsoft.Extensions.Logging.ILogger logger)
        {
            this.transport = transport;
            this.browse = browse;
            this.logger = logger;
        }

        public RoonApiTransport Transport()
        {
            return transport;
        }

        public RoonApiBrowse Browse()
        {
            return browse;
        }

        /// <summary>
        /// Signals all trigger Work tasks, waits for them to finish and then disposes the source;
        /// restartTriggerTasks assigns a new source afterwards.
        /// </summary>
        public async Task Cancel()
        {
            ctsCancel.Cancel();
            if (triggerTasks.Any())
                await Task.WhenAll(triggerTasks);
            ctsCancel.Dispose();
        }

        /// <summary>
        /// Writes the given bytes to the settings file unchanged, with no parsing; the in-memory
        /// macros, triggers and lookups stay as they are until Load runs.
        /// </summary>
        public void Overwrite(byte[] bytes)
        {
            var filename = $"data{Path.DirectorySeparatorChar}automation.json";
            File.WriteAllBytes(filename, bytes);
        }

        public void Save()
        {
            // Null properties are left out of the file, and members marked JsonIgnore on the
            // element types, such as Macro's run state, are not written either.
            var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
            var json = JsonConvert.SerializeObject(this, Formatting.Indented, settings);

            var filename = "data" + Path.DirectorySeparatorChar + "automation.json";
            var bytes = System.Text.Encoding.UTF8.GetBytes(json);
            File.WriteAllBytes(filename, bytes);
        }

        public void Load()
        {
            // Starting from empty arrays means a missing, unreadable or invalid file leaves an
            // empty setup, since read and parse errors are swallowed below.
            Macros = new Macro[0];
            Triggers = new Trigger[0];
            Lookups = new Lookup[0];

            var filename= "data" + Path.DirectorySeparatorChar + "automation.json";
            if (File.Exists(filename))
            {
                try
                {
                    var bytes = File.ReadAllBytes(filename);
                    var json = System.Text.Encoding.UTF8.GetString(bytes);
                    // Only the three arrays are taken from the deserialised copy.
                    var aut = JsonConvert.DeserializeObject<Automation>(json);
                    if(aut != null)
                    {
                        Macros = aut.Macros;
                        Triggers = aut.Triggers;
                        Lookups = aut.Lookups;
                    }
                }
                catch (Exception)
                {
                }
            }

            // Covers a file that omits a property or sets it to null, so none of the three arrays
            // is null once Load finishes.
            if (Macros == null)
                Macros = new Macro[0];
            if (Triggers == null)
                Triggers = new Trigger[0];
            if (Lookups == null)
                Lookups = new Lookup[0];

            logger.LogInformation($"Load: Macros.Length = {Macros.Length}, Triggers.Length = {Triggers.Length}, Lookups.Length = {Lookups.Length}");

            // Each trigger gets its own Work task bound to the shared cancellation token, through
            // which Cancel or a restart stops them.
            triggerTasks = new List<Task>();
            foreach (var trigger in Triggers)
            {
                triggerTasks.Add(trigger.Work(ctsCancel.Token, logger));
            }
        }

        /// <summary>
        /// Rebuilds all trigger Work tasks from the current Triggers array. The loop polls every
        /// 100 ms until it can claim the restart flag under the lock, so back-to-back saves or
        /// deletes queue up and each restart sees the array as it is when it starts.
        /// </summary>
        private async Task restartTriggerTasks()
        {
            while (true)
            {
                lock (lockTriggerTasks)
                {
                    if (!restartingTriggerTasks)
                    {
                        restartingTriggerTasks = true;
                        break;
                    }
                }
                await Task.Delay(100);
            }

            logger.LogInformation($"RestartTriggerTasks...");

            // Waits for the old tasks to end before the new token source and task list are
            // created, so old and new trigger loops do not run side by side.
            await Cancel();

            ctsCancel = new CancellationTokenSource();
            triggerTasks = new List<Task>();
            if (Triggers != null && Triggers.Any())
            {
                foreach (var trigger in Triggers)
                {
                    triggerTasks.Add(trigger.Work(ctsCancel.Token, logger));
                }
            }

            logger.LogInformation($"RestartTriggerTasks... done");

            // Releasing the flag lets the next waiting restart proceed.
            restartingTriggerTasks = false;
        }

        /// <summary>
        /// Starts the macro of every trigger whose AutoPlay output equals outputId, each with a
        /// 4000 ms wait inside RunMacro; the runs are not awaited.
        /// </summary>
        public void AutoPlay(string outputId)
        {
            if (Triggers == null || Triggers.Length == 0)
                return;
            logger.LogInformation("AutoPlay: outputId = " + outputId);
            // The source behind this token is not kept anywhere, so nothing can cancel the trigger
            // delays of these runs.
            var cancellationToken = new CancellationTokenSource().Token;
            var triggers = Triggers.Where(t => t.AutoPlay != null && t.AutoPlay.OutputId != null && t.AutoPlay.OutputId == outputId);
            foreach (var trigger in triggers)
            {
                if (trigger.MacroId != null)
                    RunTrigger(trigger, 4000, cancellationToken).IgnoreResult(); // DO NOT WAIT!
            }
        }

        /// <summary>
        /// Starts, without waiting, every trigger whose IsTriggered reports true, with no extra
        /// wait inside RunMacro; several can be running at once.
        /// </summary>
        public void CheckTrigger()
        {
            if (Triggers == null || Triggers.Length == 0)
                return;
            var cancellationToken = new CancellationTokenSource().Token;
            foreach (var trigger in Triggers)
            {
                if (trigger.IsTriggered())
                    RunTrigger(trigger, 0, cancellationToken).IgnoreResult(); // DO NOT WAIT!
            }
        }

        /// <summary>
        /// Checks run in order: missing trigger or macro Id, Enabled explicitly false, trial limit,
        /// then the trigger's own CanExecute; any failing check ends the call quietly. The delay
        /// argument is passed on to RunMacro and is separate from the trigger's own delays.
        /// </summary>
        public async Task RunTrigger(Trigger? trigger, int delay, CancellationToken cancellationToken)
        {
            if (trigger == null || trigger.MacroId == null)
                return;

            if (trigger.Enabled != null && trigger.Enabled == false)
                return;

            if (RoonExtensionProvider.Inst.IsTrialVersion)
            {
                // only the first 3 trigger to work in trial
                for(var i=0; i<Triggers!.Length; i++)
                {
                    // Position in Triggers decides: index 0 to 2 goes on, index 3 or later stops
                    // here; a trigger whose Id is not in the array passes this check.
                    if(trigger.Id == Triggers[i].Id)
                    {
                        if (i < 3)
                            break;
                        logger.LogInformation($"RunTrigger: sorry... (trial)");
                        return;
                    }
                }
            }

            var canExecute = await trigger.CanExecute(this, cancellationToken, logger);
            logger.LogInformation($"RunTrigger: canExecute = {canExecute}");
            if (!canExecute)
                return;

            // Both configured delays are awaited one after the other, so they add up:
            // DelayMilliSeconds 500 and DelaySeconds 2 give 2.5 s before RunMacro, plus its own
            // delay. A cancelled token ends the wait with an exception that leaves this method.
            if (trigger.DelayMilliSeconds != null && trigger.DelayMilliSeconds > 0)
                await Task.Delay(trigger.DelayMilliSeconds.Value, cancellationToken);
            if (trigger.DelaySeconds != null && trigger.DelaySeconds > 0)
                await Task.Delay(trigger.DelaySeconds.Value * 1000, cancellationToken);

            await RunMacro(trigger.MacroId, delay);
        }


        /// <summary>
        /// Requires a live Roon connection and picks the first macro whose Id starts with macroId,
        /// so a leading part of an Id also selects that macro.
        /// </summary>
        public async Task RunMacro(string macroId, int delay)
        {
            if (!RoonExtensionProvider.Inst.IsConnected)
                return;

            if (Macros == null)
                return;

            var macro = Macros.FirstOrDefault(m => m.Id != null && m.Id.StartsWith(macroId));
            if (macro == null)
                return;

            if (RoonExtensionProvider.Inst.IsTrialVersion)
            {
                // only the first 3 macros to work in trial
                for (var i = 0; i < Macros.Length; i++)
                {
                    if (Macros[i].Id == macro.Id)
                    {
                        if (i < 3)
                            break;
                        logger.LogInformation($"RunMacro: sorry... (trial)");
                        return;
                    }
                }
            }

            // PrepareRun refuses a macro with no steps or one that is already running, so a second
            // start of the same macro during a run is dropped.
            if (!macro.PrepareRun())
                return;

            BeforeRunMacro?.Invoke(macro.Id);

            logger.LogInformation("Running Macro: '" + macroId + "'...");

            try
            {
                // The start delay uses the macro's own token, so Macro.Cancel during the wait ends
                // it before any step runs; the exception is swallowed below.
                await Task.Delay(delay, macro.CancellationToken.GetValueOrDefault());
                await macro.Run(this, logger);
            }
            catch (Exception)
            {
            }

            AfterRunMacro?.Invoke(macro.Id);
        }

        /// <summary>
        /// Same position rule as the trial check in RunMacro but matched on the exact Id: true only
        /// in a trial build for a macro at index 3 or later; unknown or null Ids give false.
        /// </summary>
        public bool IsMacroDisabled(string? macroId)
        {
            if (RoonExtensionProvider.Inst.IsTrialVersion && Macros != null && macroId != null)
            {
                // only the first 3 macros to work in trial
                for (var i = 0; i < Macros.Length; i++)
                {
                    if (macroId == Macros[i].Id)
                    {
                        return i >= 3;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Trigger counterpart of IsMacroDisabled, with the same index-3 cutoff.
        /// </summary>
        public bool IsTriggerDisabled(string? triggerId)
        {
            if (RoonExtensionProvider.Inst.IsTrialVersion && Triggers != null && triggerId != null)
            {
                // only the first 3 triggers to work in trial
                for (var i = 0; i < Triggers.Length; i++)
                {
                    if (triggerId == Triggers[i].Id)
                    {
                        return i >= 3;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Replaces the stored trigger with the same Id or appends a new one, saves the file and
        /// then restarts all trigger tasks on a pool thread without waiting.
        /// </summary>
        public void SaveTrigger(Trigger? trigger)
        {
            if (trigger == null || trigger.Id == null)
                return;

            if (Triggers == null)
                Triggers = new Trigger[0];

            var done = false;
            for (var i = 0; i < Triggers.Length; i++)
            {
                if (Triggers[i].Id == trigger.Id)
                {
                    // transfer UI props
                    trigger.Expanded = Triggers[i].Expanded;
                    // Enabled comes from the stored copy as well, so for an existing Id whatever
                    // Enabled the incoming trigger carries is overwritten.
                    trigger.Enabled = Triggers[i].Enabled;

                    Triggers[i] = trigger;
                    Save();
                    done = true;
                    break;
                }
            }
            if (!done)
            {
                var triggers = Triggers.ToList();
                triggers.Add(trigger);
                Triggers = triggers.ToArray();
                Save();
            }

            Task.Run(restartTriggerTasks);
        }

        /// <summary>
        /// Removes every trigger with this Id, duplicates included, saves, and restarts the trigger
        /// tasks in the background even when nothing was removed.
        /// </summary>
        public void DeleteTrigger(Trigger? trigger)
        {
            if (trigger == null || trigger.Id == null)
                return;

            if (Triggers == null)
                Triggers = new Trigger[0];

            var list = Triggers.ToList();
            list.RemoveAll(t => t.Id != null && t.Id == trigger.Id);
            Triggers = list.ToArray();
            Save();

            Task.Run(restartTriggerTasks);
        }

        /// <summary>
        /// Appends without checking for an existing Id; with duplicates, the prefix lookup in
        /// RunMacro finds the earlier one. When save is false, writing the file is left to the
        /// caller.
        /// </summary>
        public void AddMacro(Macro? macro, bool save)
        {
            if (macro == null || macro.Id == null)
                return;

            if (Macros == null)
                Macros = new Macro[0];

            var _macros = Macros.ToList();
            _macros.Add(macro);
            Macros = _macros.ToArray();

            if (save)
                Save();
        }

        /// <summary>
        /// Also removes the lookups and triggers that point at the macro, then saves; trigger tasks
        /// are rebuilt only when at least one trigger was removed.
        /// </summary>
        public void DeleteMacro(Macro? macro)
        {
            if (macro == null || macro.Id == null)
                return;

            if (Macros == null)
                return;

            var list = Macros.ToList();
            list.RemoveAll(m => m.Id == macro.Id);
            Macros = list.ToArray();

            if (Lookups != null)
            {
                var lookups = Lookups.ToList();
                lookups.RemoveAll(l => l.MacroId != null && l.MacroId == macro.Id);
                Lookups = lookups.ToArray();
            }

            var removedTriggers = 0;
            if (Triggers != null)
            {
                var triggers = Triggers.ToList();
                removedTriggers = triggers.RemoveAll(t => t.MacroId != null && t.MacroId == macro.Id);
                Triggers = triggers.ToArray();
            }

            Save();

            if (removedTriggers > 0)
                Task.Run(restartTriggerTasks);
        }

        /// <summary>
        /// Falls back to the Id itself when no lookup exists or its name is null.
        /// </summary>
        public string DisplayNameByMacroId(string macroId)
        {
            if (Lookups != null)
            {
                var lookup = Lookups.FirstOrDefault(l => l.MacroId != null && l.MacroId == macroId);
                if (lookup != null)
                    return lookup.DisplayName ?? macroId;
            }
            return macroId;
        }

        /// <summary>
        /// Updates the existing macro lookup in place or adds one, then saves; while Lookups is
        /// null the call does nothing.
        /// </summary>
        public void SetDisplayNameByMacroId(string macroId, string displayName)
        {
            if(Lookups!=null)
            {
                var lookup = Lookups.FirstOrDefault(l => l.MacroId != null && l.MacroId == macroId);
                if (lookup != null)
                    lookup.DisplayName = displayName;
                else
                {
                    var list = Lookups.ToList();
                    list.Add(new Lookup { MacroId = macroId, DisplayName = displayName });
                    Lookups = list.ToArray();
                }
                Save();
            }
        }

        /// <summary>
        /// Resolves a name from the special Id "all" first, then the live transport name, then the
        /// cached lookup, then the raw Id.
        /// </summary>
        public string DisplayNameByOutputId(string outputId)
        {
            if (outputId == "all")
                return "All";

            // When the transport knows the output, its current name is written into the lookup
            // cache and saved only if it is new or differs, so later calls can still name the
            // output when the transport returns nothing.
            var title = transport.DisplayNameByOutputId(outputId); // current title (if connected)
            if (title != null)
            {
                if (Lookups != null)
                {
                    var lookup = Lookups.FirstOrDefault(l => l.OutputId != null && l.OutputId == outputId);
                    if (lookup != null && lookup.DisplayName != title)
                    {
                        lookup.DisplayName = title;
                        Save();
                    }
                    else if(lookup == null)
                    {
                        var lookups = Lookups.ToList();
                        lookups.Add(new Lookup { OutputId = outputId, DisplayName = title});
                        Lookups = lookups.ToArray();
                        Save();
                    }
                }
                return title;
            }

            if (Lookups != null)
            {
                var lookup = Lookups.FirstOrDefault(l => l.OutputId != null && l.OutputId == outputId);
                if (lookup!=null && lookup.DisplayName != null)
                    return lookup.DisplayName;
            }

            return outputId; // last resort
        }
    }
}
