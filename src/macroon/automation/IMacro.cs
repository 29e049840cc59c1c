/*
 * Contracts for macros: a step runs with a MacroRunContext and reports success as a bool; a macro
 * holds an id and a step array and can be prepared, run and cancelled.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace macroon.automation
{
    public interface IMacroStep
    {
        string Title { get; }
        string Description { get; }
        Task<bool> Run(MacroRunContext context, ILogger logger);
    }

    public interface IMacro
    {
        string Id { get; set; }
        MacroStep[] Steps { get; set; }
        bool PrepareRun();
        void Cancel();
        Task Run(Automation automation, ILogger logger);
    }
}
