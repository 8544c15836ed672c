/*
 * Records that tie an ontology tool action to the object type it targets, and carry the outcome of
 * a rule check (allowed, denied or needs approval) together with the context the rules evaluate.
 */
using System.Text.Json.Nodes;

namespace SydeTor.Abstractions.Ontology;

/// <summary>
/// Only TargetTypeId is required; every other member defaults to null.
/// </summary>
public sealed record ObjectActionBinding(string TargetTypeId, IReadOnlyList<string>? AllowedStates = null,
    string? TargetIdParameter = null, string? ExpectedVersionParameter = null, IReadOnlyList<string>? MutatesFields = null, string? ActionName = null);

public sealed record ObjectRuleDecision(ObjectRuleDecisionKind Kind, string? Code = null, string? Reason = null, ObjectSourceRef? SourceRef = null)
{
    /// <summary>
    /// Each flag is true only for its own Kind, so at most one holds.
    /// </summary>
    public bool IsAllowed => Kind == ObjectRuleDecisionKind.Allowed;
    public bool IsDenied => Kind == ObjectRuleDecisionKind.Denied;
    public bool NeedsApproval => Kind == ObjectRuleDecisionKind.RequiresApproval;
    /// <summary>
    /// Allowed carries no code or reason, while Denied and RequiresApproval always supply both.
    /// </summary>
    public static ObjectRuleDecision Allowed() => new(ObjectRuleDecisionKind.Allowed);
    public static ObjectRuleDecision Denied(string code, string reason, ObjectSourceRef? sourceRef = null) => new(ObjectRuleDecisionKind.Denied, code, reason, sourceRef);
    public static ObjectRuleDecision RequiresApproval(string code, string reason, ObjectSourceRef? sourceRef = null) => new(ObjectRuleDecisionKind.RequiresApproval, code, reason, sourceRef);
}

public sealed record ObjectRuleContext(ObjectView Target, string ToolId, ObjectActionBinding Binding, JsonObject? Arguments = null);
/// <summary>
/// Binding may be null here, but a Decision is always present.
/// </summary>
public sealed record ObjectActionAvailability(string ToolId, string? ActionName, string? Description, ObjectActionBinding? Binding, ObjectRuleDecision Decision);
