/*
 * Constraint that holds when the playback state the automation's transport reports for one output
 * equals the configured State. Title and Description stay empty until State is set. When OutputId
 * or State is null, IsMet returns true without querying anything, so an incomplete setting imposes
 * no condition.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using static RoonApiLib.RoonApiTransport;
using ConstraintState = RoonApiLib.RoonApiTransport.EState;

namespace macroon.automation
{
    public class ConstraintZoneState : IConstraint
    {
        public string OutputId { get; set; }
        public ConstraintState? State { get; set; }
        public string Title => State != null ? "State\u00A0of\u00A0Zone" : "";
        public string Description => State != null ? $"{RoonExtensionProvider.Inst.Automation.DisplayNameByOutputId(OutputId ?? "")} is {State}" : "";

        public async Task<bool> IsMet(Automation automation, CancellationToken cancellationToken, ILogger logger)
        {
            if (OutputId != null && State != null) 
            {
                // The current state is asked from the transport on every call, and each evaluation
                // is logged with the output's display name and the result.
                var met = automation.Transport().OutputPlaybackState(OutputId) == State.Value;
                logger.LogInformation($"Constraint.IsMet: Output = {RoonExtensionProvider.Inst.Automation.DisplayNameByOutputId(OutputId ?? "")}, State = {State}, met = {met}");
                return met;
            }
            return true;
        }
    }
}
