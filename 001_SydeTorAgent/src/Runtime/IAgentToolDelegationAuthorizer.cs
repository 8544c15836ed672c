using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Continual;
using SydeTor.Agent.Procedures;
using SydeTor.Agent.Skills;
using SydeTor.LlmRouting;
using SydeTor.Skills;
using SydeTor.Abstractions.LlmRouting;
using LlmChatMessage = SydeTor.Abstractions.LlmRouting.ChatMessage;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Authorizes a single tool dispatch for remote delegation. It is evaluated with the final input,
/// not from the model's request to use a connected account.
/// </summary>
public interface IAgentToolDelegationAuthorizer
{
    /// <summary>
    /// Pass the exact input the tool will receive. A decision made for one input does not cover a
    /// changed input.
    /// </summary>
    Task<ToolDelegationDecision> AuthorizeAsync(
        ToolDescriptor tool,
        object? input,
        CancellationToken ct);
}
