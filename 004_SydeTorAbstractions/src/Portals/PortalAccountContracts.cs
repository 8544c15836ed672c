/*
 * Enums and small records of the portal account model that the discovery policy, the account
 * record and the check-in definitions name.
 */
namespace SydeTor.Abstractions.Portals;

/// <summary>Kind of site a portal account belongs to; Unknown means not yet inferred.</summary>
public enum PortalAccountCategory
{
    Unknown,
    Other,
    Banking,
    Billing,
    Government,
    Hosting,
    Saas,
    AdsMarketing,
    ClientPortal,
    DomainManager,
    EmailProvider,
    SearchProvider
}

/// <summary>Whose account it is: the user's own, a work or business account, or one tied to a matter.</summary>
public enum PortalAccountScope
{
    Personal,
    Work,
    Business,
    Matter
}

public enum PortalAccountStatus
{
    Active,
    Candidate,
    Archived
}

/// <summary>How the account signs in.</summary>
public enum PortalAuthMode
{
    Unknown,
    VaultPassword,
    VaultPasswordPlusTotp,
    VaultPasswordPlusEmailOtp,
    PersistentSession
}

/// <summary>Where the record first came from.</summary>
public enum PortalDiscoverySource
{
    Manual,
    InboxAuto,
    VaultImport,
    ProfileStarter
}

/// <summary>Fields the user edited by hand; discovery keeps the user's value for each flag set.</summary>
[Flags]
public enum PortalAccountUserEditedFields
{
    None = 0,
    DisplayName = 1,
    LoginUrl = 2,
    Category = 4,
    Scope = 8,
    VaultSecretName = 16,
    AuthMode = 32
}

/// <summary>What an inbox message says about a portal account.</summary>
public enum PortalSignalKind
{
    Welcome,
    BillingReceipt,
    RenewalNotice,
    AccountStatement,
    SecurityOrLoginNotice
}

/// <summary>A stored password-vault entry as seen by discovery; no secret value is carried.</summary>
public sealed record PortalVaultSignal(
    string SecretName,
    string? Site,
    string? UsernameHint,
    string? Label,
    bool HasTotp,
    DateTime UpdatedUtc);

/// <summary>Reference to the inbox message that evidenced a portal account.</summary>
public sealed record PortalSourceMessageRef
{
    public PortalSourceMessageRef(
        Guid accountId,
        Guid messageId,
        string? subject = null,
        DateTime receivedUtc = default,
        PortalSignalKind kind = PortalSignalKind.Welcome)
    {
        AccountId = accountId;
        MessageId = messageId;
        Subject = subject;
        ReceivedUtc = receivedUtc;
        Kind = kind;
    }

    public Guid AccountId { get; init; }
    public Guid MessageId { get; init; }
    public string? Subject { get; init; }
    public DateTime ReceivedUtc { get; init; }
    public PortalSignalKind Kind { get; init; }
}

/// <summary>Fuses vault and inbox signals with the stored accounts.</summary>
public interface IPortalAccountDiscoveryPolicy
{
    IReadOnlyList<PortalAccountRecord> DiscoverAndMerge(
        IReadOnlyList<PortalVaultSignal> vaultSignals,
        IReadOnlyList<PortalInboxMessageSignal> inboxSignals,
        IReadOnlyList<PortalAccountRecord> existingAccounts,
        DateTime utcNow);
}

/// <summary>What stops an automated portal run until the user acts.</summary>
public enum PortalBarrierKind
{
    HardwarePasskeyRequired,
    PhonePushMfaRequired,
    CaptchaOrAntiBotChallenge,
    ProviderTemporaryRestriction,
    SpendOrTermsApprovalRequired,
    VerificationCodeUnavailable
}

public enum PortalCheckInSchedule
{
    Daily,
    Weekly
}

public enum PortalCheckInTransport
{
    LearnedBrowserProcedure,
    OAuthConnector
}

public enum PortalCheckInDeltaPolicy
{
    StateChange,
    Threshold
}

public enum PortalCheckInOutcome
{
    Succeeded,
    Barrier,
    Failed
}
