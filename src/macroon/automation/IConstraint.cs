/*
 * Contract for an asynchronous condition evaluated against an Automation with cancellation and
 * logging, plus display text.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace macroon.automation
{
    public interface IConstraint
    {
        string Title { get; }
        string Description { get; }
        Task<bool> IsMet(Automation automation, CancellationToken cancellationToken, ILogger logger);
    }
}
