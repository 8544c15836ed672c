using SydeTor.Agent.Catalog;
#pragma warning restore SA1200

namespace SydeTor.Agent.Abstractions;

/// <summary>
/// Central registry that owns tool descriptors. The agent runtime does not depend on
/// concrete <see cref="ToolDescriptor"/> implementations; it consumes this catalog.
/// </summary>
public interface ICapabilityCatalog
{
    /// <summary>Registers a new tool. Replaces any existing tool with the same <see cref="ToolDescriptor.Id"/>.</summary>
    void Register(ToolDescriptor tool);

    /// <summary>Removes a tool by id. Returns <s>true</s> if it was present.</summary>
    bool Unregister(string toolId);

    /// <summary>Returns the tool with the given id, or <s>null</s> if absent.</summary>
    ToolDescriptor? Get(string toolId);

    /// <summary>Returns all tools owned by the specified agent.</summary>
    IReadOnlyList<ToolDescriptor> GetForAgent(string ownerAgentId);

    /// <summary>Returns all registered tools.</summary>
    IReadOnlyList<ToolDescriptor> All();

    /// <summary>
    /// Lightweight keyword/description search over the catalog. Not intended for semantic
    /// ranking — just filters tools whose ID, description, or tags contain the query terms.
    /// </summary>
    IReadOnlyList<ToolDescriptor> Search(string goal, string? ownerAgentId = null, int topK = 10);
}
