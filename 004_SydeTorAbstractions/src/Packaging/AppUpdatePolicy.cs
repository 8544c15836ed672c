/*
 * Records whether the running app may download and hand off to its own installers, or whether some
 * distribution owns updates. A null message means the app manages updates itself. A
 * distribution-managed instance carries the text shown to the user, and that text is also the
 * exception message when an installer step is attempted.
 */
namespace SydeTor.Abstractions.Packaging;

/// <summary>
/// Describes whether a distribution owns updating the currently running application.
/// Private signed updater channels keep external installer download and handoff semantics.
/// </summary>
public sealed class AppUpdatePolicy
{
    private AppUpdatePolicy(string managedUpdateMessage)
    {
        ManagedUpdateMessage = managedUpdateMessage;
    }

    public static AppUpdatePolicy ApplicationManaged { get; } = new(null);

    public static AppUpdatePolicy DistributionManaged(string distributionName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(distributionName);
        return new AppUpdatePolicy(
            $"Updates are managed by {distributionName}. Check for updates there.");
    }

    /// <summary>
    /// Only the shared application-managed instance has a null message. The factory always supplies
    /// text.
    /// </summary>
    public bool AllowsExternalInstallers => ManagedUpdateMessage is null;
    public string ManagedUpdateMessage { get; }

    /// <summary>
    /// Call this before any external installer step. The thrown message names the distribution.
    /// </summary>
    public void EnsureExternalInstallerAllowed()
    {
        if (!AllowsExternalInstallers)
            throw new InvalidOperationException(ManagedUpdateMessage);
    }
}
