using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Abstractions.Budgets;
using SydeTor.Abstractions.CodingTasks;
using SydeTor.Abstractions.Security;

namespace SydeTor.Agent.Continual;

/// <summary>A stable, host-owned contract for an asynchronous agent mission.
/// Success criteria and evidence requirements are immutable for a mission's
/// lifetime.</summary>
public sealed record MissionDefinition
{
    public int SchemaVersion { get; init; } = 1;
    /// <summary>Compatibility view of a one-unit workspace exclusion. New
    /// callers use <see cref="SchemaResources"/> as the single resource source.</summary>
    public CodingRunState? CodingRun { get; init; }
    /// <summary>Compatibility view of a one-unit security-run exclusion.</summary>
    public SecurityRunState? SecurityRun { get; init; }
    public required string OwnerId { get; init; }
    public int ConstraintVersion { get; init; } = 1;
    public IReadOnlyList<string> Constraints { get; init; } = [];
    public required IReadOnlyList<string> SuccessCriteria { get; init; }
    public required IReadOnlyList<MissionEvidenceRequirement> EvidenceRequirements { get; init; }
    /// <summary>Compatibility view of schema-less references. New callers use
    /// <see cref="SchemaResources"/>.</summary>
    public IReadOnlyList<string> ResourceReferences { get; init; } = [];
    public DateTimeOffset? DeadlineUtc { get; init; }
    /// <summary>Explicit external reads required after a dispatch reports
    /// success.</summary>
    public IReadOnlyList<MissionOutcomeInspection> OutcomeInspections { get; init; } = [];
    public string? BudgetReference { get; init; }
    public MissionBudgetLimits? BudgetLimits { get; init; }
    /// <summary>Durable handoff to the child's launching mission.</summary>
    public Guid? ParentId { get; init; }
    public MissionDelegation Delegation { get; init; }
    public MissionDelegationLimits? DelegationLimits { get; init; }
    /// <summary>True only when a model authored this plan; default policy or
    /// deterministic numeric/time defaults remain false.</summary>
    public bool PlanIsModelAuthored { get; init; }
    /// <summary>Explicit dispatch bindings.</summary>
    public IReadOnlyList<MissionAcceptanceCriterion> AcceptanceCriteria { get; init; } = [];
    public int? MaximumAttempts { get; init; }
    /// <summary>Defines the scoped evidence predicate.</summary>
    public DateTimeOffset? EvidenceEffectiveAtUtc { get; init; }
    /// <summary>A distinct belief cutoff. Requires an effective cutoff when set.</summary>
    public DateTimeOffset? EvidenceKnownAtUtc { get; init; }
    /// <summary>Explicit scheduler time for a reminder.</summary>
    public DateTimeOffset? ReminderDueAtUtc { get; init; }
    public DateOnly? ReminderDueDate { get; init; }
    public string? ReminderTimeZoneId { get; init; }
    /// <summary>Validated host file or directory resource bindings.</summary>
    public IReadOnlyList<MissionResource> SchemaResources { get; init; } = [];

    /// <summary>
    /// Rules are checked in order and the first failing one throws; a definition that passes every
    /// rule returns unchanged.
    /// </summary>
    public void Validate()
    {
        foreach (var inspection in OutcomeInspections)
        {
            // This typed verifier proves one externally observable read. Limit
            // it to true exchange sinks so a relative URL cannot alter the decision.
            if (!(inspection.ToolName is "http.request" or "missions.browser" or "computer.act")
                || inspection.ExpectedBodySha256.Length != 64
                || !inspection.ExpectedBodySha256.All(Uri.IsHexDigit)
                || !Uri.TryCreate(inspection.InspectUrl, UriKind.Absolute, out var uri)
                || uri.Scheme is not ("http" or "https")
                || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0
                || !IsJsonObject(inspection.DispatchInputJson))
            {
                throw new ArgumentException(
                    "Outcome inspection requires an exact external tool input, read endpoint and expected content digest.");
            }
        }
        // Budget limits apply their own rules only when present.
        BudgetLimits?.Validate();
        // Only schema version 1 is accepted, while any constraint version from 1 upward is.
        if (SchemaVersion != 1 || ConstraintVersion < 1)
            throw new ArgumentException("Unsupported mission contract version.");
        ArgumentException.ThrowIfNullOrWhiteSpace(OwnerId);
        // Path.IsPathFullyQualified follows the host OS rules, so on Windows "C:foo" and "\foo"
        // are rejected.
        if (SchemaResources.Any(r => r.Kind is not (MissionResourceKind.File or MissionResourceKind.Directory)
            || !Path.IsPathFullyQualified(r.Identity)))
        {
            throw new ArgumentException(
                "Schema bindings must identify absolute host file or directory resources.");
        }
        // An effective time may stand alone, but a known-at time needs one.
        if (EvidenceKnownAtUtc is not null && EvidenceEffectiveAtUtc is null)
            throw new ArgumentException("An as-known evidence scope requires an effective time.");
        // A null attempt limit means unassigned and passes, because the pattern only matches a
        // value. IDs are compared ordinally, so "A" and "a" are distinct, while ["a","a","b"]
        // yields 2 distinct against a count of 3 and throws.
        if (MaximumAttempts is <= 0 || AcceptanceCriteria.Any(c => string.IsNullOrWhiteSpace(c.Id)
            || string.IsNullOrWhiteSpace(c.Description))
            || AcceptanceCriteria.Select(c => c.Id).Distinct(StringComparer.Ordinal).Count()
            != AcceptanceCriteria.Count)
        {
            throw new ArgumentException(
                "Acceptance IDs must be unique and an assigned attempt limit must be positive.");
        }
        // Enum.IsDefined rejects cast values outside the declared members. Only Semantic criteria
        // may omit a Receipt; every other method needs one.
        if (AcceptanceCriteria.Any(c => !Enum.IsDefined(c.Method)
            || c.RequiredEvidenceKinds.Any(k => !Enum.IsDefined(k))
            || (c.Method is not CriterionValidationMethod.Semantic && c.Receipt is null)))
        {
            throw new ArgumentException(
                "Acceptance methods and evidence kinds must be supported, with a selector for deterministic checks.");
        }
        // An empty EvidenceRequirements list passes; only listed entries must name a tool.
        if (SuccessCriteria.Count == 0 || SuccessCriteria.Any(string.IsNullOrWhiteSpace)
            || EvidenceRequirements.Any(e => string.IsNullOrWhiteSpace(e.ToolName)))
        {
            throw new ArgumentException("A mission requires success criteria and named tool evidence requirements.");
        }
        // A null InputJson means no selector and is skipped. Text such as "[]" or "3" parses but
        // is rejected as not an object.
        foreach (var requirement in EvidenceRequirements.Where(e => e.InputJson is not null))
        {
            // The non-object ArgumentException is not a JsonException, so it passes the catch
            // below with its own message.
            try
            {
                if (JsonNode.Parse(requirement.InputJson!) is not JsonObject)
                    throw new ArgumentException("Evidence input selectors must be JSON objects.");
            }
            catch (JsonException ex)
            {
                throw new ArgumentException("Evidence input selectors must be valid JSON.", ex);
            }
        }
    }

    private static bool IsJsonObject(string json)
    {
        try
        {
            return JsonNode.Parse(json) is JsonObject;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
