using System.Text.Json.Nodes;
#pragma warning restore SA1200

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Extracts host-specific structured metadata from an assistant response and returns the merged metadata object.
/// The returned object is serialized directly into <c>ChatTurn.MetadataJson</c>.
/// </summary>
public interface IAgentTurnMetadataExtractor
{
    /// <summary>
    /// Computes the completed turn metadata. Implementations should return the base metadata object mutated with any
    /// extracted fields so downstream recording and persistence use the same payload.
    /// </summary>
    JsonObject Extract(AgentTurnMetadataContext context);
}
