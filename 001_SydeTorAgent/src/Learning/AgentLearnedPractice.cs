using System.Text.Json.Serialization;

namespace SydeTor.Agent.Learning;

/// <summary>
/// One learned behavior: when it applies (Trigger), what to do (Procedure) and why (Reason).
/// Instances come from AgentLearnedInstructionPolicy.Normalize, so equal content always has an
/// equal ContentKey.
/// </summary>
public sealed record AgentLearnedPractice(
    AgentLearnedPracticeKind Kind,
    string Trigger,
    string Procedure,
    string? Reason)
{
    /// <summary>Digest of the kind and the normalized text; two practices with one key say the same thing.</summary>
    [JsonIgnore]
    public string ContentKey => AgentLearnedInstructionPolicy.ContentKey(this);
}
