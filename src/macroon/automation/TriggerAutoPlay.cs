/*
 * Trigger tied to one output: IsTriggered is always false and Work completes at once, so it
 * contributes only a description naming the output.
 */
using Newtonsoft.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace macroon.automation
{
    public class TriggerAutoPlay : ITrigger
    {
        public string OutputId { get; set; }
        [JsonIgnore] public string Description => $"AutoPlay ({RoonExtensionProvider.Inst.Automation.DisplayNameByOutputId(OutputId ?? "")})";
        public bool IsTriggered() => false;

        public Task Work(CancellationToken cancellationToken, ILogger logger)
        {
            return Task.CompletedTask;
        }
    }
}
