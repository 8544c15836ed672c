/*
 * Contract for amending an agent's instructions from a request, plus enums for model-route
 * validity and how a detected credential was recognized.
 */
using System.Text.Json.Nodes;

namespace SydeTor.Agent.InstructionChat;

public enum AgentInstructionModelRouteStatus { NotSpecified, Valid, Invalid }

public enum DetectedCredentialSource { KnownPrefix, Labeled }

public interface IAgentInstructionAmendmentService
{
    Task<InstructionAmendment> AmendAsync(AgentInstructionAmendmentRequest request, CancellationToken ct = default);
}
