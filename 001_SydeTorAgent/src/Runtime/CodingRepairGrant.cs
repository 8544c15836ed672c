/*
 * Records a repair authority's permission to patch one repository with a fixed set of tools, and
 * checks coding task requests against it. The factory rejects relative paths and filesystem roots.
 * Allows then requires an exact path match and a nonempty tool list that lies wholly inside the
 * grant.
 */
using SydeTor.Abstractions.CodingTasks;

namespace SydeTor.Agent.Runtime;

public sealed class CodingRepairGrant
{
    private readonly HashSet<string> _tools;

    private CodingRepairGrant(
        string authorityId,
        string repositoryPath,
        IEnumerable<string> toolIds)
    {
        AuthorityId = authorityId;
        // The path is stored fully resolved and without a trailing separator, so Allows can
        // compare it with a request path normalised the same way.
        RepositoryPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(repositoryPath));
        _tools = toolIds.ToHashSet(StringComparer.Ordinal);
    }

    public string AuthorityId { get; }
    public string RepositoryPath { get; }

    public static CodingRepairGrant ForConfiguredRepository(
        AgentRepairAuthority authority,
        string physicalRepositoryPath,
        IEnumerable<string> admittedToolIds)
    {
        ArgumentNullException.ThrowIfNull(authority);
        // Paths such as "/" or "C:\" equal their own root after trimming and are rejected, as is
        // any relative path.
        if (!Path.IsPathFullyQualified(physicalRepositoryPath)
            || Path.TrimEndingDirectorySeparator(physicalRepositoryPath)
                == Path.TrimEndingDirectorySeparator(Path.GetPathRoot(physicalRepositoryPath)))
            throw new ArgumentException("Repair requires one configured repository, not a filesystem root.",
                nameof(physicalRepositoryPath));
        return new(authority.AuthorityId, physicalRepositoryPath, admittedToolIds);
    }

    /// <summary>
    /// The request must be in LocalRepoPatch mode and ask for a fresh checkout: UseExistingCheckout
    /// must be false, and null fails. Path comparison ignores case only on Windows.
    /// </summary>
    public bool Allows(CodingTaskRequest request) =>
        request.Mode == CodingTaskMode.LocalRepoPatch &&
        request.UseExistingCheckout is false && !String.IsNullOrWhiteSpace(request.RepoPath) &&
        Path.IsPathFullyQualified(request.RepoPath!) &&
        string.Equals(RepositoryPath,
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(request.RepoPath!)),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) &&
        request.AllowedToolIds.Count > 0 && request.AllowedToolIds.All(_tools.Contains);
}
