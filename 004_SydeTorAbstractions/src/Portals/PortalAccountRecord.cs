/*
 * Defines the immutable record for one tracked portal account: where to log in, whether it is
 * personal or tied to a matter, who owns it, how it was found, billing and activity signals,
 * status, and edit and soft-delete bookkeeping. Every property is init-only, so changes are made
 * by building a new record, for example with a with-expression.
 */
namespace SydeTor.Abstractions.Portals;

public sealed record PortalAccountRecord
{
    /// <summary>
    /// A fresh Guid is drawn each time a record is built without an explicit Id, so two
    /// default-built records never share an identity.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string DisplayName { get; init; } = "";
    public string CanonicalDomain { get; init; } = "";
    /// <summary>
    /// Optional full URL of the portal login page.
    /// </summary>
    public string? LoginUrl { get; init; }

    public PortalAccountCategory Category { get; init; } = PortalAccountCategory.Other;

    public PortalAccountScope Scope { get; init; } = PortalAccountScope.Personal;

    /// <summary>
    /// Set when <see cref="Scope"/> is <see cref="PortalAccountScope.Matter"/>. Null for personal accounts.
    /// </summary>
    public Guid? MatterId { get; init; }
    public string? ClientLink { get; init; }
    public string OwnerEmailAddress { get; init; } = "";
    public string VaultSecretName { get; init; } = "";
    public PortalAuthMode AuthMode { get; init; } = PortalAuthMode.Unknown;
    public PortalDiscoverySource DiscoverySource { get; init; } = PortalDiscoverySource.Manual;
    /// <summary>
    /// The default is an empty array, so the list is non-null unless a caller sets null. Record
    /// equality compares this list by reference, not by its items.
    /// </summary>
    public IReadOnlyList<PortalSourceMessageRef> SourceMessageRefs { get; init; } = Array.Empty<PortalSourceMessageRef>();

    public string? BillingCadenceHint { get; init; }

    public DateTime? LastBillingNoticeUtc { get; init; }

    public DateTime? LastActivityUtc { get; init; }

    public PortalAccountStatus Status { get; init; } = PortalAccountStatus.Active;

    /// <summary>
    /// Indicates which string fields the user has explicitly edited, so a later discovery upsert
    /// can preserve the user's value instead of overwriting it with a fresh signal.
    /// </summary>
    public PortalAccountUserEditedFields UserEditedFields { get; init; } = PortalAccountUserEditedFields.None;
    /// <summary>
    /// Version and the two timestamps below have no initializer, so an unset record carries 0 and
    /// DateTime.MinValue.
    /// </summary>
    public long Version { get; init; }
    public DateTime CreatedAtUtc { get; init; }
    public DateTime UpdatedAtUtc { get; init; }
    /// <summary>
    /// Soft-delete timestamp.
    /// </summary>
    public DateTime? DeletedAtUtc { get; init; }
}
