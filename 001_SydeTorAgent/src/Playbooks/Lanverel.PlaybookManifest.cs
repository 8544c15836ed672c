/*
 * Describes one playbook catalog entry with its ordered steps, and checks on request that the
 * entry is complete. Required members only force values to be set; lengths and formats are
 * enforced only when Validate is called. Validate checks the fields in a fixed order and throws an
 * ArgumentException at the first broken rule, so a caller sees one failure at a time. It returns
 * nothing when every check passes. Ids are checked with the shared KebabIdRegex, and step ids are
 * also checked for uniqueness with a set that ignores case.
 */
namespace SydeTor.Agent.Playbooks;

/// <summary>One step in a Lanverel playbook.</summary>
public sealed record PlaybookStepDefinition(
    int StepNumber,
    string StepId,
    string Title,
    string PlainSummary,
    PlaybookStepExecutionLane Lane,
    string VerificationCriteria,
    string? CrmInspectionPath = null);

/// <summary>
/// Versioned catalog entry that links Resource Kit naming with playbook architecture.
/// Embedded resources remain valid; external publisher bundles use the same shape when promoted.
/// </summary>
public sealed record PlaybookManifest
{
    /// <summary>
    /// Validate rejects an Id that is blank, longer than 80 characters or not matched by
    /// PlaybookPolicies.KebabIdRegex.
    /// </summary>
    public required string Id { get; init; }

    public string Version { get; init; } = "1.0.0";

    public required string Title { get; init; }

    public required string Summary { get; init; }

    public required string OutcomePromise { get; init; }

    public required string Category { get; init; }

    /// <summary>
    /// If left unset, this holds the enum's default value, and no product code is then required.
    /// </summary>
    public PlaybookCatalogTier Tier { get; init; }

    public string Publisher { get; init; } = "Lanverel";

    /// <summary>
    /// Checked only when Tier is ProPack or PartnerPack; for any other tier it may stay null.
    /// </summary>
    public string? RequiredProductCode { get; init; }

    /// <summary>Free-form commercial copy (for example "$149/month" or "Included").</summary>
    public string PriceDisplay { get; init; } = "Included";

    /// <summary>Marketing examples only — not the activation path.</summary>
    public IReadOnlyList<string> TriggerPhrases { get; init; } = Array.Empty<string>();

    public required string McpPromptName { get; init; }

    public required string SkillName { get; init; }

    /// <summary>
    /// The empty default fails Validate, so a manifest must supply between 1 and 15 steps.
    /// </summary>
    public IReadOnlyList<PlaybookStepDefinition> Steps { get; init; } = Array.Empty<PlaybookStepDefinition>();

    public void Validate()
    {
        // The blank and length tests run before the regex, so a whitespace-only or 81-character Id
        // is rejected without matching.
        if (string.IsNullOrWhiteSpace(Id) || Id.Length > 80
            || !PlaybookPolicies.KebabIdRegex().IsMatch(Id))
        {
            throw new ArgumentException("Playbook Id must be 1-80 lowercase letters, digits, or hyphens.", nameof(Id));
        }

        if (string.IsNullOrWhiteSpace(Title) || Title.Length > 140)
        {
            throw new ArgumentException("Playbook Title must be 1-140 characters.", nameof(Title));
        }

        if (string.IsNullOrWhiteSpace(Summary) || Summary.Length > 500)
        {
            throw new ArgumentException("Playbook Summary must be 1-500 characters.", nameof(Summary));
        }

        if (string.IsNullOrWhiteSpace(OutcomePromise) || OutcomePromise.Length > 400)
        {
            throw new ArgumentException("Playbook OutcomePromise must be 1-400 characters.", nameof(OutcomePromise));
        }

        if (string.IsNullOrWhiteSpace(Category) || Category.Length > 80)
        {
            throw new ArgumentException("Playbook Category must be 1-80 characters.", nameof(Category));
        }

        if (string.IsNullOrWhiteSpace(McpPromptName) || McpPromptName.Length > 80)
        {
            throw new ArgumentException("Playbook McpPromptName must be 1-80 characters.", nameof(McpPromptName));
        }

        if (string.IsNullOrWhiteSpace(SkillName) || SkillName.Length > 80)
        {
            throw new ArgumentException("Playbook SkillName must be 1-80 characters.", nameof(SkillName));
        }

        // A commercial tier with a null, empty or whitespace product code fails here, before any
        // step is examined.
        if (Tier is PlaybookCatalogTier.ProPack or PlaybookCatalogTier.PartnerPack)
        {
            if (string.IsNullOrWhiteSpace(RequiredProductCode))
            {
                throw new ArgumentException(
                    "Commercial ProPack and PartnerPack playbooks must declare a RequiredProductCode SKU.",
                    nameof(RequiredProductCode));
            }
        }

        // The pattern catches a null list set through init as well as counts outside 1 to 15, so
        // 16 steps throw.
        if (Steps is null or { Count: < 1 or > 15 })
        {
            throw new ArgumentException("A playbook must define between 1 and 15 ordered steps.", nameof(Steps));
        }

        // The ordinal case-insensitive comparer makes ids that differ only in letter case count as
        // duplicates.
        var seenStepIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < Steps.Count; index++)
        {
            var step = Steps[index];
            // List order decides the numbering: steps numbered [1, 2, 4] pass index 0 and 1, then
            // fail at index 2, where 3 is expected.
            var expectedNumber = index + 1;
            if (step.StepNumber != expectedNumber)
            {
                throw new ArgumentException(
                    $"Step '{step.StepId}' must have sequential StepNumber {expectedNumber}.",
                    nameof(Steps));
            }

            // The format test runs before the duplicate test, so only well-formed ids reach the
            // set.
            if (string.IsNullOrWhiteSpace(step.StepId) || !PlaybookPolicies.KebabIdRegex().IsMatch(step.StepId))
            {
                throw new ArgumentException($"StepId '{step.StepId}' must be lowercase alphanumeric with hyphens.", nameof(Steps));
            }

            // HashSet.Add returns false for an id already seen, which marks the later step as the
            // duplicate.
            if (!seenStepIds.Add(step.StepId))
            {
                throw new ArgumentException($"Duplicate StepId '{step.StepId}' in playbook '{Id}'.", nameof(Steps));
            }

            if (string.IsNullOrWhiteSpace(step.Title) || step.Title.Length > 140)
            {
                throw new ArgumentException($"Step '{step.StepId}' requires a concise title.", nameof(Steps));
            }

            if (string.IsNullOrWhiteSpace(step.PlainSummary) || step.PlainSummary.Length > 500)
            {
                throw new ArgumentException($"Step '{step.StepId}' requires a plain-language summary.", nameof(Steps));
            }

            // A step without an inspection path passes; a non-null path must satisfy
            // PlaybookPolicies.IsSafeRelativeAppPath.
            if (step.CrmInspectionPath is not null
                && !PlaybookPolicies.IsSafeRelativeAppPath(step.CrmInspectionPath))
            {
                throw new ArgumentException(
                    $"Step '{step.StepId}' CrmInspectionPath must be a safe workspace-relative path starting with '/'.",
                    nameof(Steps));
            }
        }
    }
}
