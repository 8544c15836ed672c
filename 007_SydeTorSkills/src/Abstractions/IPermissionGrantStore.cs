using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Skills.Abstractions;

/// <summary>
/// Persistence surface for user consents keyed by
/// `skillId::permissionId`. The daemon implements this by reading the
/// `skillGrants.*` block in its configuration. Unit tests use an
/// in-memory implementation.
/// </summary>
public interface IPermissionGrantStore
{
    /// <summary>Set of permission IDs granted across all skills in the active scope.</summary>
    Task<IReadOnlySet<string>> GetGrantedPermissionsAsync(CancellationToken ct = default);

    /// <summary>Persist grant(s) — test-environment + prod both call this.</summary>
    Task GrantAsync(IEnumerable<string> permissionIds, CancellationToken ct = default);

    /// <summary>
    /// Revoke a previously-granted plain permission id. No-op if never granted.
    ///
    /// Caller MUST have already called `SkillSecurityPolicy.IsRevocable(id)`
    /// and gotten `true`. Calling this directly on `read-only-bypass` is
    /// almost always a bug — that id is allowlist-removal-only because the
    /// security boundary lives in the allowlist, not in grant state.
    /// </summary>
    Task RevokeAsync(string permissionId, CancellationToken ct = default);
}
