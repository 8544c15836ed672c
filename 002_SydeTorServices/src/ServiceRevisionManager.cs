namespace SydeTor.Services;

/// <summary>One saved version of a service's settings, with its lifecycle state and its last test receipt.</summary>
public sealed class ServiceRevision
{
    public int Version { get; set; }
    public ServiceRevisionState State { get; set; }
    public Dictionary<string, string> Config { get; set; } = new();
    public string? Reason { get; set; }
    public string? Author { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    /// <summary>Null until the revision is tested.</summary>
    public bool? TestPassed { get; set; }
    public string? TestSummary { get; set; }
    public DateTime? TestedUtc { get; set; }
}

/// <summary>
/// The revision lifecycle of a service: a new candidate is saved beside the active revision, tested
/// against an exact version, and only a tested revision can become the active one. Activation retires
/// the previous active revision, which stays available for a rollback.
/// </summary>
public static class ServiceRevisionManager
{
    /// <summary>
    /// Saves <paramref name="config"/> as a new candidate. A service without revisions first records its
    /// current settings as the active version 1, so the original stays reachable.
    /// </summary>
    public static ServiceRevision AddCandidate(ServiceDefinition service, Dictionary<string, string> config, string? reason, string author)
    {
        if (service.Revisions.Count == 0)
        {
            service.Revisions.Add(new ServiceRevision { Version = 1, State = ServiceRevisionState.Active, Config = new(service.Config), Author = service.CreatedBy });
            service.ActiveRevision = 1;
        }
        var revision = new ServiceRevision
        {
            Version = service.Revisions.Max(r => r.Version) + 1,
            State = ServiceRevisionState.Candidate,
            Config = new(config),
            Reason = reason,
            Author = author,
        };
        service.Revisions.Add(revision);
        return revision;
    }

    public static ServiceRevision? Find(ServiceDefinition service, int version) =>
        service.Revisions.FirstOrDefault(r => r.Version == version);

    /// <summary>A copy of the service that runs <paramref name="revision"/>'s settings; the service itself is not changed.</summary>
    public static ServiceDefinition ForInvocation(ServiceDefinition service, ServiceRevision revision) => new()
    {
        Id = service.Id,
        Name = service.Name,
        Kind = service.Kind,
        Description = service.Description,
        WhenToUse = service.WhenToUse,
        Tags = [.. service.Tags],
        Config = new(revision.Config),
        CredentialRef = service.CredentialRef,
        SideEffect = service.SideEffect,
        CreatedBy = service.CreatedBy,
        Enabled = service.Enabled,
        CreatedUtc = service.CreatedUtc,
        UpdatedUtc = service.UpdatedUtc,
        ActiveRevision = revision.Version,
    };

    /// <summary>Records the receipt of a test call: passed when the call succeeded and its output contains <paramref name="expectedContains"/>.</summary>
    public static void RecordTest(ServiceRevision revision, ServiceCallResult result, string expectedContains)
    {
        revision.TestPassed = result.Ok && (result.Output ?? string.Empty).Contains(expectedContains, StringComparison.Ordinal);
        revision.TestSummary = revision.TestPassed == true
            ? "Passed."
            : result.Ok
                ? $"The output did not contain \"{expectedContains}\"."
                : "The call failed: " + result.Error;
        revision.TestedUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Makes <paramref name="target"/> the active revision and retires the one it replaces. A rejected
    /// revision, or one without a passing test receipt, is refused.
    /// </summary>
    public static bool Activate(ServiceDefinition service, ServiceRevision target, out string error)
    {
        error = string.Empty;
        if (target.State == ServiceRevisionState.Rejected)
        {
            error = "That revision was rejected.";
            return false;
        }
        if (target.TestPassed != true)
        {
            error = "Test this revision with a passing result before activating it.";
            return false;
        }
        foreach (var revision in service.Revisions.Where(r => r.State == ServiceRevisionState.Active && r != target))
            revision.State = ServiceRevisionState.Superseded;
        target.State = ServiceRevisionState.Active;
        service.ActiveRevision = target.Version;
        service.Config = new(target.Config);
        return true;
    }

    /// <summary>An earlier revision to go back to: one that was active before, or a tested one, never the one in force.</summary>
    public static ServiceRevision? ResolveRollbackTarget(ServiceDefinition service, int version) =>
        service.Revisions.FirstOrDefault(r => r.Version == version
            && r.Version != service.ActiveRevision
            && r.State != ServiceRevisionState.Rejected
            && (r.State == ServiceRevisionState.Superseded || r.TestPassed == true));
}
