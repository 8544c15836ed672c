/*
 * Project combines a registered projection with tenant, employee, source and optional contact
 * values to build a resource plan. Each applicable rule becomes either a late-bound fresh-source
 * resource or a known resource whose target is the hash of its expanded identity template. Any
 * malformed rule, unknown placeholder or duplicate target rejects the whole projection by
 * returning null, instead of dropping that rule. HasConflict compares a plan's known resources
 * with resources already occupied. OperatorWorkTerminalReleasePolicy separately decides whether a
 * finished objective may release its retention.
 */
using System.Globalization;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using SydeTor.Agent.Continual;

namespace SydeTor.Agent.Business;

/// <summary>Validates the closed, registered-skill-derived projection before the host supplies WorkRequest data.</summary>
public static class OperatorWorkResourceProjectionPolicy
{
    /// <summary>
    /// The fingerprint hashes a fixed descriptive string, so it changes only when that text is
    /// edited.
    /// </summary>
    public static string PolicySha256 { get; } =
        ContinualVerificationCandidatePolicy.Hash(
            "operator-work-resource-plan/v1|registered-complete-rules|exact-template-inputs|" +
            "plain-contact-email|fresh-source-inventory|late-bound-normal-birth|" +
            "tenant-wide-read-write-conflict|opaque-domain-target");

    public static OperatorWorkResourcePlan? Project(
        OperatorWorkResourceProjection projection,
        int tenantId,
        int employeeId,
        string sourceId,
        string? contactEmail,
        bool originalSourceIsProvenFresh,
        IReadOnlySet<string>? requestedToolIds = null)
    {
        // Preconditions: schema version 1, between 1 and 128 rules, positive ids and a non-blank
        // source id. If any one fails, the result is null.
        if (projection?.SchemaVersion != 1 || projection.Rules is null || projection.Rules.Count is < 1 or > 128 ||
            tenantId <= 0 || employeeId <= 0 || string.IsNullOrWhiteSpace(sourceId)) return null;
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["tenantId"] = tenantId.ToString(CultureInfo.InvariantCulture),
            ["employeeId"] = employeeId.ToString(CultureInfo.InvariantCulture),
            ["sourceId"] = sourceId,
        };
        if (MailAddress.TryCreate(contactEmail?.Trim(), out var contact) &&
            contact.Address == contactEmail?.Trim() && contact.Address.Length <= 255)
            values["contactEmail"] = contact.Address.ToLowerInvariant();
        var known = new List<OperatorWorkProjectedResource>();
        var lateBound = new List<OperatorWorkLateBoundResource>();
        foreach (var rule in projection.Rules)
        {
            // A tool-conditional rule with no requested-tool set fails the whole projection. When
            // a set is given, rules for tools that were not requested are skipped.
            if (rule.WhenToolId is not null && requestedToolIds is null) return null;
            if (rule.WhenToolId is not null && !requestedToolIds!.Contains(rule.WhenToolId)) continue;
            // Only Read or Write access is accepted, and a partition-wide rule must be Read.
            if (string.IsNullOrWhiteSpace(rule.Domain) || rule.Domain.Length > 100 ||
                rule.Access is not (OperatorWorkResourceAccess.Read or OperatorWorkResourceAccess.Write) ||
                (rule.PartitionWideRead && rule.Access != OperatorWorkResourceAccess.Read)) return null;
            if (rule.Kind == OperatorWorkResourceProjectionKind.FreshOriginalSourceBirth)
            {
                // A fresh-source birth is allowed only when the caller has proven the source
                // fresh, and it may carry no template and no partition-wide scope.
                if (!originalSourceIsProvenFresh || rule.IdentityTemplate is not null || rule.PartitionWideRead) return null;
                lateBound.Add(new OperatorWorkLateBoundResource(
                    rule.Domain, rule.Access,
                    "Fresh source has no original operation; normal atomic admission must allocate and verify the unique trigger/source-job identity before inference."));
                continue;
            }
            // Every other rule must be a Sha256Template with a non-blank template of at most 512
            // characters.
            if (rule.Kind != OperatorWorkResourceProjectionKind.Sha256Template ||
                string.IsNullOrWhiteSpace(rule.IdentityTemplate) || rule.IdentityTemplate.Length > 512) return null;
            var invalid = false;
            // Each {name} is replaced from the values map, and an unknown name flags the rule.
            // Example: "t/{tenantId}/e/{employeeId}" with tenant 7 and employee 12 expands to
            // "t/7/e/12".
            var expanded = Regex.Replace(rule.IdentityTemplate, @"\{([A-Za-z][A-Za-z0-9]*)\}", match =>
            {
                if (values.TryGetValue(match.Groups[1].Value, out var value)) return value;
                invalid = true;
                return "";
            });
            // Well-formed placeholders are stripped from the raw template, not from the expansion,
            // so any brace left over marks a malformed placeholder such as "{1x}" or "{a". Braces
            // that arrive inside a substituted sourceId are not checked.
            var residual = Regex.Replace(rule.IdentityTemplate, @"\{([A-Za-z][A-Za-z0-9]*)\}", "");
            if (invalid || residual.Contains('{') || residual.Contains('}')) return null;
            // The target holds the Hash of the expanded string, not the string itself.
            known.Add(new OperatorWorkProjectedResource(
                new OperatorWorkResource(rule.Domain, ContinualVerificationCandidatePolicy.Hash(expanded), rule.Access),
                rule.PartitionWideRead));
        }
        // A plan needs at least one known resource. Two known resources with the same domain and
        // target, or two late-bound resources in the same domain, reject the plan.
        if (known.Count == 0 ||
            known.Select(r => (r.Resource.Domain, r.Resource.Target)).Distinct().Count() != known.Count ||
            lateBound.Select(r => r.Domain).Distinct(StringComparer.Ordinal).Count() != lateBound.Count) return null;
        return new OperatorWorkResourcePlan(known, lateBound);
    }

    /// <summary>Tenant-wide durable reads conflict with every durable write.</summary>
    public static bool HasConflict(OperatorWorkResourcePlan plan, IReadOnlyList<OperatorWorkProjectedResource> occupied)
        => plan.KnownResources.Any(wanted => occupied.Any(current =>
            (wanted.PartitionWideRead && current.Resource.Access == OperatorWorkResourceAccess.Write) ||
            (current.PartitionWideRead && wanted.Resource.Access == OperatorWorkResourceAccess.Write) ||
            wanted.Resource.Domain == current.Resource.Domain &&
            wanted.Resource.Target == current.Resource.Target &&
            (wanted.Resource.Access == OperatorWorkResourceAccess.Write ||
             current.Resource.Access == OperatorWorkResourceAccess.Write)));
}

/// <summary>
/// Release requires a Completed, confirmed objective with no pending completion and no active
/// lease, plus at least one receipt. Every receipt must have a defined side-effect class other than
/// Unknown, be Completed without error, and have a completion time no earlier than its start. An
/// empty or null receipt list blocks release.
/// </summary>
public static class OperatorWorkTerminalReleasePolicy
{
    public const int Version = 1;
    /// <summary>
    /// Unlike the projection fingerprint, this one is computed directly as SHA-256 of the UTF-8
    /// text, encoded as lowercase hex.
    /// </summary>
    public static string PolicySha256 { get; } = Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(
            "operator-work-terminal-release-v1:completed;confirmed;no-pending;no-lease;" +
            "nonempty-known-successful-completed-receipts;no-authority-grant"))).ToLowerInvariant();

    /// <summary>Unknown receipts keep retention fail-closed.</summary>
    public static bool CanRelease(
        ContinualObjectiveStatus status,
        bool confirmed,
        bool completionPending,
        bool activeLease,
        IReadOnlyList<ContinualToolReceipt> receipts)
        => status == ContinualObjectiveStatus.Completed && confirmed && !completionPending && !activeLease &&
           receipts is { Count: > 0 } &&
           receipts.All(r => Enum.IsDefined(r.SideEffect) &&
                             r.SideEffect != ContinualSideEffectClass.Unknown &&
                             r.State == ContinualToolReceiptState.Completed && !r.IsError &&
                             r.CompletedAtUtc is { } completedAt && completedAt >= r.StartedAtUtc);
}
