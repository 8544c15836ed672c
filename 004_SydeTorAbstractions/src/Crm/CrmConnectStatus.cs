namespace SydeTor.Abstractions.Crm;

/// <summary>
/// Cross-platform result for resolving/authenticating the operator's CRM account.
/// A TOTP step is surfaced as <see cref="TwoFactorRequired"/> — never an opaque failure —
/// so platform UX can prompt for the one-use code.
/// </summary>
public enum CrmConnectStatus
{
    /// <summary>
    /// Zero is Failed, so an unset or default value never reads as connected.
    /// </summary>
    Failed = 0,
    Connected = 1,
    TwoFactorRequired = 2,
    TwoFactorCodeRejected = 3
}
