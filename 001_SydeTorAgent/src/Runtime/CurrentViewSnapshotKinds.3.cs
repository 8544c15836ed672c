#pragma warning restore SA1200

namespace SydeTor.Agent.Runtime;

/// <summary>Known kind identifiers for current-view snapshots.</summary>
public static class CurrentViewSnapshotKinds
{
    /// <summary>
    /// Snapshot kind strings compared by value elsewhere.
    /// </summary>
    public const string GenericAppPage = "app-page";

    public const string EmailMessage = "email-message";
}
