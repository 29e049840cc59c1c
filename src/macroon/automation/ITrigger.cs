/*
 * Contract for a trigger: an IsTriggered check, a Work task taking a cancellation token, and a
 * description kept out of JSON.
 */
using Newtonsoft.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace macroon.automation
{
    public interface ITrigger
    {
        [JsonIgnore] string Description { get; }
        bool IsTriggered();
        Task Work(CancellationToken cancellationToken, ILogger logger);
    }
}
