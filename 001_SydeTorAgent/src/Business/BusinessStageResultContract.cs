/*
 * Holds an immutable, validated description of what a business stage must produce: proof kind,
 * result kind, reference rules, and allowed and required tool ids. The constructor rejects any
 * out-of-range input, and Bounded is reused by the context factory.
 */
namespace SydeTor.Agent.Business;

public sealed record BusinessStageReferenceRule(string Kind, BusinessRecordIdentityFormat IdentityFormat, int MinimumCount = 1, int MaximumCount = 1);

public sealed class BusinessStageResultContract
{
    // Record-type kind, outcome kind, and the registered tools that may create/verify references.
    public BusinessStageResultContract(
        string canonicalProofKind,
        string resultKind,
        IEnumerable<BusinessStageReferenceRule> referenceRules,
        IEnumerable<string> allowedToolIds,
        IEnumerable<string>? requiredToolIds = null)
    {
        if (!Bounded(canonicalProofKind, 100) || !Bounded(resultKind, 200)) throw new ArgumentException("Bounded registered result metadata required.");
        // Take(33) keeps reading of a long sequence to 33 items while still failing the at-most-32
        // check. `with { }` copies each rule record.
        var rules = referenceRules.Take(33).Select(r => r with { }).ToArray();
        var tools = allowedToolIds.Take(33).ToArray();
        // When no required list is given, every allowed tool is required.
        var required = (requiredToolIds ?? tools).Take(33).ToArray();
        // Reference kinds must be unique, and maximum counts must sum to at most 32; rules with
        // maximums 20 and 13 sum to 33 and throw. Each required tool must appear among the allowed
        // tools.
        if (rules.Length is < 1 or > 32 || rules.Select(r => r.Kind).Distinct(StringComparer.Ordinal).Count() != rules.Length
            || rules.Any(r => !Bounded(r.Kind, 64) || !Enum.IsDefined(r.IdentityFormat) || r.MinimumCount < 1 || r.MaximumCount < r.MinimumCount || r.MaximumCount > 32)
            || rules.Sum(r => r.MaximumCount) > 32 || tools.Length is < 1 or > 32 || tools.Any(t => !Bounded(t, 200))
            || tools.Distinct(StringComparer.Ordinal).Count() != tools.Length || required.Length is < 1 or > 32
            || required.Distinct(StringComparer.Ordinal).Count() != required.Length || required.Any(t => !tools.Contains(t, StringComparer.Ordinal)))
            throw new ArgumentException("Unique bounded reference roles and registered tools required.");

        CanonicalProofKind = canonicalProofKind;
        ResultKind = resultKind;
        ReferenceRules = Array.AsReadOnly(rules);
        AllowedToolIds = Array.AsReadOnly(tools);
        RequiredToolIds = Array.AsReadOnly(required.ToArray());
    }
    public string CanonicalProofKind { get; }
    public string ResultKind { get; }
    public IReadOnlyList<BusinessStageReferenceRule> ReferenceRules { get; }
    public IReadOnlyList<string> AllowedToolIds { get; }
    public IReadOnlyList<string> RequiredToolIds { get; }
    /// <summary>
    /// Rejects blank values, values longer than the maximum, leading or trailing whitespace, and
    /// control characters; for example, " x" fails the trim check.
    /// </summary>
    internal static bool Bounded(string? value, int maximum) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= maximum && value.Trim() == value
        && !value.Any(char.IsControl);
}
