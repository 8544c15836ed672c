using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SydeTor.Agent.Culture;

namespace SydeTor.Agent.InstructionChat;

/// <summary>
/// AmendAsync is the only member, so this contract gives no way to edit or remove an existing
/// layer.
/// </summary>
public interface IAgentInstructionAmendmentService
{
    /// <summary>
    /// Adds <paramref name="request"/>.Text to the end of the standing instructions as its own
    /// numbered layer, verbatim. Earlier layers are never changed. Safe to run while the harness is
    /// refining the same agent: when its worker saved in between, the amendment is merged against
    /// that saved result rather than silently overwriting it.
    /// </summary>
    Task<InstructionAmendment> AmendAsync(
        AgentInstructionAmendmentRequest request,
        CancellationToken ct = default);
}
