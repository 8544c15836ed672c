/*
 * Turns a procedure status string into a barrier kind, then turns that kind into the title and
 * next step shown to the user. Classify returns null for any status it does not know, so only
 * recognized statuses reach Describe. Several status strings fold into one kind.
 */
namespace SydeTor.Abstractions.Portals;

/// <summary>
/// Pairs the barrier kind with its display text.
/// </summary>
public sealed record PortalBarrierDetails(
    PortalBarrierKind Kind,
    string Title,
    string Guidance);

public static class PortalBarrierClassifier
{
    /// <summary>
    /// Matching is exact and case-sensitive, and null or an unlisted string gives null. For
    /// example, "LoginTemporarilyLimited" and "ProviderTemporaryRestriction" both yield
    /// ProviderTemporaryRestriction.
    /// </summary>
    public static PortalBarrierKind? Classify(string? procedureStatus) =>
        procedureStatus switch
        {
            "HardwarePasskeyRequired" => PortalBarrierKind.HardwarePasskeyRequired,
            "PhonePushMfaRequired" => PortalBarrierKind.PhonePushMfaRequired,
            "CaptchaOrAntiBotChallenge" => PortalBarrierKind.CaptchaOrAntiBotChallenge,
            "LoginTemporarilyLimited" or "ProviderTemporaryRestriction" => PortalBarrierKind.ProviderTemporaryRestriction,
            "SiteTermsNeedUserAction" or "SpendOrTermsApprovalRequired" or "ConsentRequired" or "ConsentChanged" or "SiteTermsChangedNeedUserAction" => PortalBarrierKind.SpendOrTermsApprovalRequired,
            "VerificationCodeTimeout" or "VerificationRequired" or "VerificationCodeUnavailable" => PortalBarrierKind.VerificationCodeUnavailable,
            _ => null
        };
}

public static class PortalBarrierPresentation
{
    /// <summary>
    /// The discard arm returns the verification code text for VerificationCodeUnavailable and for
    /// any other kind value, so Describe never throws. The temporary restriction guidance is the
    /// only one that does not mention Resume, because it asks the user to wait or sign in manually
    /// instead.
    /// </summary>
    public static PortalBarrierDetails Describe(PortalBarrierKind kind) => kind switch
    {
        PortalBarrierKind.HardwarePasskeyRequired => new PortalBarrierDetails(
            kind,
            "Passkey or security key needed",
            "Open the browser, tap your passkey or security key, then click Resume."),
        PortalBarrierKind.PhonePushMfaRequired => new PortalBarrierDetails(
            kind,
            "Approve sign-in on your phone",
            "Approve the prompt in your authenticator or mobile app, then click Resume."),
        PortalBarrierKind.CaptchaOrAntiBotChallenge => new PortalBarrierDetails(
            kind,
            "Human verification check needed",
            "Complete the site's human check in the browser window, then click Resume."),
        PortalBarrierKind.ProviderTemporaryRestriction => new PortalBarrierDetails(
            kind,
            "Site temporarily paused sign-ins",
            "Wait a bit before retrying sign-in, or sign in manually in the browser."),
        PortalBarrierKind.SpendOrTermsApprovalRequired => new PortalBarrierDetails(
            kind,
            "Terms or approval check needed",
            "Review and confirm the site's notice in the browser, then click Resume."),
        _ => new PortalBarrierDetails(
            kind,
            "Verification code needed",
            "Enter the verification code in the browser window, then click Resume.")
    };
}
