/*
 * Declares the instruction-chat contracts: an amendment service that turns a request into an
 * InstructionAmendment, and a session store that loads, saves and deletes chat state keyed by an
 * agent key string. The enums record whether a model route was given and whether it is valid, and
 * where a detected credential came from.
 */
using System.Collections.Immutable;
using System.Text.Json;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Tools;
using SydeTor.Agent.Culture;
using SydeTor.Agent.Procedures;
using SydeTor.Agent.Routing;
using SydeTor.Agent.WorkspaceData;
using SydeTor.Agent.Workflows;
using SydeTor.Agent.Instructions;
using SydeTor.Agent.Runtime;
using SydeTor.Agent.Files;
using SydeTor.Agent.Development;
using SydeTor.Agent.NativeToolCatalog;
using SydeTor.Agent.Library;
using SydeTor.Agent.Versions;
using SydeTor.Agent.Web;
using SydeTor.Agent.Interactions;
using SydeTor.Agent.Learning;

namespace SydeTor.Agent.InstructionChat;

public enum AgentInstructionModelRouteStatus { NotSpecified, Valid, Invalid }

public enum DetectedCredentialSource { KnownPrefix, Labeled }

public interface IAgentInstructionAmendmentService
{
    Task<InstructionAmendment> AmendAsync(
        AgentInstructionAmendmentRequest request, CancellationToken ct = default);
}

public interface IInstructionChatSessionStore
{
    Task<InstructionChatSessionState> LoadAsync(string agentKey, CancellationToken ct = default);
    Task SaveAsync(string agentKey, InstructionChatSessionState state, CancellationToken ct = default);
    Task DeleteAsync(string agentKey, CancellationToken ct = default);
}
