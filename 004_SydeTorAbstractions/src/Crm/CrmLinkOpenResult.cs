/*
 * Reports whether a link was opened and, if not, which kind of failure occurred, with an optional
 * message. Success is one shared instance, and Fail builds failures with Opened set to false.
 */
namespace SydeTor.Abstractions.Crm;

/// <summary>
/// Result of asking the CRM client to open a link. The failure reason is explicit to avoid
/// false success or false credential-loss reporting.
/// </summary>
public sealed record CrmLinkOpenResult(
    bool Opened,
    CrmLinkOpenFailure Failure,
    string? Message = null)
{
    public static CrmLinkOpenResult Success { get; } =
        new(true, CrmLinkOpenFailure.None);

    /// <summary>
    /// Only these two failure kinds ask the user to reconnect, and every other value returns false.
    /// </summary>
    public bool RequiresReconnect
        => Failure is CrmLinkOpenFailure.NotConnected
            or CrmLinkOpenFailure.ReconnectRequired;

    public static CrmLinkOpenResult Fail(CrmLinkOpenFailure failure, string? message)
        => new(false, failure, message);
}
