/*
 * Portable playbook package whose Validate checks, in order, the exact schema string, the non-null
 * manifest and parameters, the manifest's own rules, and then the default-parameter keys before a
 * credential policy check.
 */
namespace SydeTor.Agent.Playbooks;

public sealed record PortablePlaybookPackage
{
    public string SchemaVersion { get; init; } = "lanverel.playbook/v1";

    public required PlaybookManifest Manifest { get; init; }

    public IReadOnlyDictionary<string, string> DefaultParameters { get; init; } =
        new Dictionary<string, string>();

    public IReadOnlyList<PortablePlaybookCheckRule> CheckRules { get; init; } = [];

    public void Validate()
    {
        // The comparison is ordinal, so any difference in case or whitespace in the schema string
        // is rejected.
        if (!string.Equals(SchemaVersion, "lanverel.playbook/v1", StringComparison.Ordinal))
        {
            throw new ArgumentException($"Unsupported playbook schema '{SchemaVersion}'. Expected 'lanverel.playbook/v1'.");
        }

        ArgumentNullException.ThrowIfNull(Manifest);
        ArgumentNullException.ThrowIfNull(DefaultParameters);

        Manifest.Validate();

        // Keys are trimmed and compared ignoring case, so "Region" and " region " collide as
        // duplicates.
        var checkedKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in DefaultParameters)
        {
            // The length limit applies after trimming, and null, empty or whitespace-only keys
            // throw.
            if (string.IsNullOrWhiteSpace(key) || key.Trim().Length > 80)
            {
                throw new ArgumentException("DefaultParameter keys must be 1-80 characters.");
            }

            if (!checkedKeys.TryAdd(key.Trim(), value))
            {
                throw new ArgumentException($"Duplicate DefaultParameter key '{key.Trim()}'.");
            }
        }

        // The policy runs on the trimmed, deduplicated copy, not on the raw dictionary.
        PlaybookPolicies.RefuseCredentialInAnswers(checkedKeys);
    }
}

public sealed record PortablePlaybookCheckRule(
    string StepId,
    string CheckType,
    string? TargetKey = null,
    int MinimumCount = 1);
