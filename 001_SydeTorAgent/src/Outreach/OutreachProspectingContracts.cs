/*
 * Enums for outreach: the gate outcome for each lead row, campaign mode, mail provider, reply
 * classification and warm-up mode.
 */
namespace SydeTor.Agent.Outreach;

/// <summary>
/// Ready names rows that may continue. The others fall into three groups: Quarantined (held over
/// the address), Rejected (invalid) and Skipped (suppressed or an existing customer).
/// </summary>
public enum OutreachLeadGateDisposition
{
    /// <summary>The row may proceed to contact-readiness and sender governance.</summary>
    Ready,

    /// <summary>The mailbox's registered domain accepted a non-existent sentinel address.</summary>
    QuarantinedCatchAll,

    /// <summary>A shared role mailbox rather than a named person.</summary>
    QuarantinedRoleAccount,

    /// <summary>The direct verifier could not confirm the address.</summary>
    QuarantinedUnverified,

    /// <summary>Permanent provider rejection, not-deliverable or malformed address.</summary>
    RejectedInvalid,

    /// <summary>Prior opt-out or hard bounce.</summary>
    SkippedSuppressed,

    /// <summary>Existing contact or active customer relationship.</summary>
    SkippedExistingCustomer,
}

/// <summary>
/// Paused is member 0, so a default-initialized campaign mode is Paused.
/// </summary>
public enum OutreachCampaignMode { Paused, Review, Autonomous }

public enum OutreachMailProviderKind { GoogleWorkspace, Microsoft365, CustomTls }

public enum OutreachReplyDisposition { HardBounce, OptOut, AutoReplyOutOfOffice, InterestedOrQuestion }

public enum OutreachWarmupMode { BuiltInPeerPool, ExternalSequencer }
