/*
 * Checks and canonicalizes the frozen participant roster and the enrollment identity behind a
 * workspace enrollment. Freeze is the central gate: it bounds, copies, orders and validates
 * participants. CanonicalRoster serializes Freeze's output, and ReadRoster accepts stored JSON
 * only if its hash matches and re-serializing gives back the same text. ScopeId turns application,
 * tenant and run-binding fingerprint into a repeatable Guid. Bad input raises the validation
 * exception, while changed stored data or stale versions raise the conflict exception.
 */
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SydeTor.Abstractions.Agents;

namespace SydeTor.Agent.WorkspaceData;

/// <summary>Frozen participant evidence captured at enrollment.</summary>
/// <param name="AgentId">Stable worker identity.</param>
/// <param name="NativePrincipalId">Native CLI principal discovered by that worker.</param>
public sealed record AgentWorkspaceParticipantBinding(
    string AgentId,
    string NativePrincipalId,
    string ManualSha256,
    string RoleSha256,
    string CapabilitySha256,
    bool CanRead,
    bool CanWrite,
    long Version,
    bool IsRetired = false);

/// <summary>Evaluates participant authority without trusting a CLI user name.</summary>
public static class AgentWorkspaceEnrollmentPolicy
{
    /// <summary>Maximum frozen participants accepted by the enrollment boundary.</summary>
    public const int MaximumParticipants = 64;

    /// <summary>Canonical uppercase SHA-256 hex of UTF-8 text.</summary>
    public static string Hash(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>Derives the deterministic tenant-bound enrollment identity.</summary>
    public static Guid ScopeId(
        string application,
        string tenant,
        string runBindingSha256)
    {
        Identity(application);
        Identity(tenant);
        Fingerprint(runBindingSha256);
        // Fingerprint accepts hex in either case, so uppercasing makes "ab…" and "AB…" yield the
        // same scope id.
        runBindingSha256 = runBindingSha256.ToUpperInvariant();
        // The anonymous object serializes its properties in declaration order, so equal inputs
        // always hash to the same bytes; the first 16 of the 32 hash bytes become the Guid.
        return new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(new { application, tenant, runBindingSha256 }))).AsSpan(0, 16));
    }

    /// <summary>Rejects empty, oversized or control-character identifiers.</summary>
    public static void Identity(string value)
    {
        // Length counts UTF-16 units; tabs or newlines fail char.IsControl, and whitespace-only
        // values are rejected too.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128
            || value.Any(char.IsControl))
        {
            throw new AgentWorkspaceDatabaseValidationException(
                "Enrollment identity is invalid.");
        }
    }

    /// <summary>Requires a SHA-256 hex fingerprint.</summary>
    public static void Fingerprint(string value)
    {
        // A null value is rejected here instead of throwing inside Length.
        if (value is null || value.Length != 64 || value.Any(c => !Uri.IsHexDigit(c)))
        {
            throw new AgentWorkspaceDatabaseValidationException(
                "Enrollment requires an exact SHA256 fingerprint.");
        }
    }

    /// <summary>Copies evidence into ordinal participant order.</summary>
    public static IReadOnlyList<AgentWorkspaceParticipantBinding> Freeze(
        IEnumerable<AgentWorkspaceParticipantBinding> participants)
    {
        ArgumentNullException.ThrowIfNull(participants);
        // Taking one past the limit stops reading an unbounded sequence at 65 items while still
        // detecting that it is too long.
        var copied = participants.Take(MaximumParticipants + 1).ToArray();
        if (copied.Length > MaximumParticipants
            || copied.Any(participant => participant is null))
        {
            throw new AgentWorkspaceDatabaseValidationException(
                "Enrollment participants exceed the bound or contain null entries.");
        }
        // The ordinal sort fixes one participant order, so the same set always serializes to the
        // same canonical text.
        var ordered = copied.Select(participant => participant with { })
            .OrderBy(participant => participant.AgentId, StringComparer.Ordinal)
            .ToArray();
        var count = ordered.Length;
        // An empty roster fails. AgentId uniqueness ignores case ("Bot" and "bot" collide), but
        // NativePrincipalId compares case-sensitively.
        if (count is < 1 or > MaximumParticipants
            || ordered.GroupBy(participant => participant.AgentId,
                    StringComparer.OrdinalIgnoreCase).Any(group => group.Count() != 1)
            || ordered.GroupBy(
                    participant => participant.NativePrincipalId,
                    StringComparer.Ordinal)
                .Any(group => group.Count() != 1))
        {
            throw new AgentWorkspaceDatabaseValidationException(
                "Enrollment participants must be explicit, bounded and unique.");
        }
        foreach (var participant in ordered)
        {
            Identity(participant.AgentId);
            Identity(participant.NativePrincipalId);
            Fingerprint(participant.ManualSha256);
            Fingerprint(participant.RoleSha256);
            Fingerprint(participant.CapabilitySha256);
            // Versions start at 1, writing requires reading, and a retired participant may hold
            // neither right; for example, CanWrite true with CanRead false is rejected.
            if (participant.Version <= 0
                || (participant.CanWrite && !participant.CanRead)
                || (participant.IsRetired
                    && (participant.CanRead || participant.CanWrite)))
            {
                throw new AgentWorkspaceDatabaseValidationException(
                    "Enrollment participant permissions/version are invalid.");
            }
        }
        return ordered;
    }

    /// <summary>Canonical frozen evidence captured by a common trust root.</summary>
    public static string CanonicalRoster(
        IEnumerable<AgentWorkspaceParticipantBinding> participants)
        => JsonSerializer.Serialize(Freeze(participants));

    /// <summary>Reads exact frozen evidence and refuses modified or under-reviewed rosters.</summary>
    public static IReadOnlyList<AgentWorkspaceParticipantBinding> ReadRoster(
        string json, string sha256)
    {
        // The size cap is checked before hashing. The comparison is ordinal against Hash's
        // uppercase hex, so a lowercase stored hash fails.
        if (Encoding.UTF8.GetByteCount(json) > 65536
            || Hash(json) != sha256)
        {
            throw new AgentWorkspaceDatabaseConflictException(
                "Enrollment roster integrity changed.");
        }
        // A JSON null literal deserializes to null and is reported as a missing roster; unknown
        // members fail through RosterJson.
        var participants = Freeze(JsonSerializer.Deserialize<
            AgentWorkspaceParticipantBinding[]>(json, RosterJson)
            ?? throw new AgentWorkspaceDatabaseConflictException(
                "Enrollment roster is missing."));
        // Any difference in whitespace, property order or participant order fails here, so only
        // text CanonicalRoster would write is accepted.
        if (CanonicalRoster(participants) != json)
        {
            throw new AgentWorkspaceDatabaseConflictException(
                "Enrollment roster is not canonical.");
        }
        return participants;
    }

    /// <summary>Requires the caller's exact current version.</summary>
    public static void RequireVersion(long current, long expected)
    {
        // A nonpositive current value counts as no valid version; current 3 with expected 2
        // throws.
        if (current <= 0 || expected != current)
        {
            throw new AgentWorkspaceDatabaseConflictException(
                "Enrollment version changed; read back before a new command.");
        }
    }

    /// <summary>
    /// Used when reading rosters: unknown JSON members raise an error, and nesting is limited to 16
    /// levels.
    /// </summary>
    private static readonly JsonSerializerOptions RosterJson = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 16,
    };
}
