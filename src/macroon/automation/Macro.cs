/*
 * Runs an ordered list of macro steps and keeps one macro from running twice at once. PrepareRun
 * must come first: it claims the running flag and creates the token source that Run and Cancel
 * use. Run awaits each step in turn with one shared MacroRunContext, stops early on cancellation
 * or any exception, and then clears the run state.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace macroon.automation
{
    public class Macro : IMacro
    {
        public string? Id { get; set; }

        public MacroStep[]? Steps { get; set; }

        [JsonIgnore]
        public bool IsRunning { get; private set; }

        [JsonIgnore]
        private object runningLock = new object();

        [JsonIgnore]
        public CancellationTokenSource? ctsRunning { get; private set; }

        [JsonIgnore]
        public CancellationToken? CancellationToken => ctsRunning?.Token;

        [JsonIgnore]
        public bool Expanded { get; set; }

        [JsonIgnore]
        public string DisplayName => RoonExtensionProvider.Inst.Automation.DisplayNameByMacroId(Id??"");

        /// <summary>
        /// The lock makes check-and-set atomic, so of two concurrent callers only one gets true; an
        /// empty step list is refused before the flag is touched.
        /// </summary>
        public bool PrepareRun()
        {
            if (Steps == null || Steps.Length == 0)
                return false;
            lock (runningLock)
            {
                if (IsRunning)
                    return false;
                IsRunning = true;
            }
            ctsRunning = new CancellationTokenSource();
            return true;
        }

        public void Cancel()
        {
            ctsRunning?.Cancel();
        }

        public async Task Run(Automation automation, ILogger logger)
        {
            try
            {
                if (Steps != null && Steps.Length > 0 && ctsRunning != null)
                {
                    var context = new MacroRunContext(automation, ctsRunning.Token);
                    foreach (var step in Steps)
                    {
                        await step.Run(context, logger);
                        // Checked after every step, so Cancel takes effect at the next step
                        // boundary even if the running step ignores the token; the resulting
                        // exception is swallowed below.
                        ctsRunning.Token.ThrowIfCancellationRequested();
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Always reset, even after an exception or cancel, so the macro can be started
                // again; the flag comes last, so a new run's token source is not the one cleared.
                ctsRunning?.Dispose();
                ctsRunning = null;
                IsRunning = false;
            }
        }
    }

    /// <summary>
    /// Handed to every step of one run; LastStep and LastStepResult start null and Run itself does
    /// not set them.
    /// </summary>
    public class MacroRunContext
    {
        public Automation Automation { get; set; }
        public CancellationToken CancellationToken { get; set; }
        public IMacroStep? LastStep { get; set; }
        public bool? LastStepResult { get; set; }

        public MacroRunContext(Automation automation, CancellationToken cancellationToken)
        {
            Automation = automation;
            CancellationToken = cancellationToken;
        }
    }
}
