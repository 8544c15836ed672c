/*
 * Records the CRM read connector exchanges: the connection it reads through, the connect and ping
 * outcomes, the generic read result every lookup returns, and the record shapes of each lookup.
 * A read result is either a success carrying its items or a failure carrying one message, so
 * callers check the result instead of catching exceptions.
 */
namespace SydeTor.Abstractions.Crm;

/// <summary>An authenticated CRM session: the workspace address and the bearer token for it.</summary>
public sealed record CrmConnection(string BaseUrl, string AccessToken);

public sealed record CrmPingResult(bool Succeeded, string? Message = null);

/// <summary>Outcome of a credential connect; a connection is present only when Connected.</summary>
public sealed record CrmConnectResult(CrmConnectStatus Status, CrmConnection? Connection = null, string? Message = null);

/// <summary>Items of one CRM read, or the reason the read failed.</summary>
public sealed record CrmReadResult<T>(bool Success, IReadOnlyList<T> Items, string? Error = null)
{
    public static CrmReadResult<T> Ok(IReadOnlyList<T> items) => new(true, items);

    public static CrmReadResult<T> Fail(string error) => new(false, [], error);
}

public sealed record CrmContact(string Id, string Name, string? Email = null, string? Phone = null, string? CompanyName = null);

public sealed record CrmCompany(string Id, string Name, string? Domain = null);

public sealed record CrmDeal(string Id, string Name, string? Stage = null, decimal? Amount = null);

public sealed record CrmAgendaItem(string Id, string Title, DateTimeOffset StartsAt, string? RecordKind = null, string? RecordId = null);

public sealed record CrmCustomerBriefing(string RecordKind, string RecordId, string Summary);

public sealed record CrmDecision(string Id, string Title, string? RecordKind = null, string? RecordId = null);

public sealed record CrmTelemetrySummary(int SinceHours, IReadOnlyDictionary<string, int> Counts);

public sealed record CrmBusinessCycleSummary(IReadOnlyList<CrmBusinessCycleStageCount> Stages);

/// <summary>Why the CRM client could not open a link.</summary>
public enum CrmLinkOpenFailure
{
    None,
    NotConnected,
    ReconnectRequired,
    InvalidLink,
    Failed
}

/// <summary>Lifecycle of an improvement ticket, from report to verified release.</summary>
public enum ImprovementStage
{
    Reported,
    NeedsInformation,
    Deferred,
    Reproduced,
    Fixing,
    Validated,
    Released,
    Verified
}
