/*
 * Defines the read-only contract a CRM connector must meet. Each implementation must provide ping,
 * credential connect, contact, company and deal search, and the day's agenda. Every other lookup
 * has a default body that returns a failed result with a fixed "not supported" message instead of
 * throwing. This lets a connector implement only what it can serve, while callers check the result
 * rather than catch exceptions. Each read takes a CrmConnection, and the scoped connect overload
 * falls back to the plain one.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Abstractions.Crm;

/// <summary>
/// Read-only connector contract for CRM integration.
/// </summary>
public interface ICrmReadConnector
{
    /// <summary>
    /// Checks an existing connection, not credentials.
    /// </summary>
    Task<CrmPingResult> PingAsync(CrmConnection connection, CancellationToken ct = default);

    /// <summary>
    /// Required overload. The scoped overload calls this one by default, so a connector that does
    /// not override that overload drops the scopes and the two-factor code without any error.
    /// </summary>
    Task<CrmConnectResult> ConnectAsync(
        string baseUrl,
        string email,
        string password,
        CancellationToken ct = default);

    /// <summary>
    /// Connects with requested scopes. The default implementation ignores the scopes and
    /// the two-factor code and falls back to the plain connect.
    /// </summary>
    Task<CrmConnectResult> ConnectAsync(
        string baseUrl,
        string email,
        string password,
        IReadOnlyList<string> requestedScopes,
        string? twoFactorCode = null,
        CancellationToken ct = default)
        => ConnectAsync(baseUrl, email, password, ct);

    /// <summary>
    /// Returns at most limit matches, 20 by default.
    /// </summary>
    Task<CrmReadResult<CrmContact>> SearchContactsAsync(CrmConnection connection, string query, int limit = 20, CancellationToken ct = default);

    /// <summary>
    /// The default reports a failure, not an empty success. Callers can therefore tell "lookup not
    /// supported" apart from "no contact with that email".
    /// </summary>
    Task<CrmReadResult<CrmContact>> FindContactByEmailAsync(CrmConnection connection, string email, CancellationToken ct = default)
        => Task.FromResult(CrmReadResult<CrmContact>.Fail("Contact lookup by email is not supported by this connector."));

    Task<CrmReadResult<CrmCompany>> SearchCompaniesAsync(CrmConnection connection, string query, int limit = 20, CancellationToken ct = default);

    Task<CrmReadResult<CrmDeal>> SearchDealsAsync(CrmConnection connection, string query, int limit = 20, CancellationToken ct = default);

    /// <summary>
    /// By default this covers one day ahead and returns at most 25 items.
    /// </summary>
    Task<CrmReadResult<CrmAgendaItem>> GetTodayAgendaAsync(CrmConnection connection, int horizonDays = 1, int limit = 25, CancellationToken ct = default);

    /// <summary>
    /// Fails by default. A connector must override this for briefings to work for any record kind.
    /// </summary>
    Task<CrmReadResult<CrmCustomerBriefing>> GetCustomerBriefingAsync(CrmConnection connection, string recordKind, string recordId, CancellationToken ct = default)
        => Task.FromResult(CrmReadResult<CrmCustomerBriefing>.Fail("Briefings are not supported by this connector."));

    Task<CrmReadResult<CrmDecision>> GetPendingDecisionsAsync(CrmConnection connection, int limit = 25, CancellationToken ct = default)
        => Task.FromResult(CrmReadResult<CrmDecision>.Fail("Decisions are not supported by this connector."));

    /// <summary>
    /// The default window is the last 24 hours.
    /// </summary>
    Task<CrmReadResult<CrmTelemetrySummary>> GetTelemetrySummaryAsync(CrmConnection connection, int sinceHours = 24, CancellationToken ct = default)
        => Task.FromResult(CrmReadResult<CrmTelemetrySummary>.Fail("Telemetry summaries are not supported by this connector."));

    /// <summary>
    /// The business-cycle stage counts. Connectors without support report unsupported
    /// rather than fake a set of zeroes.
    /// </summary>
    Task<CrmReadResult<CrmBusinessCycleSummary>> GetBusinessCycleAsync(CrmConnection connection, CancellationToken ct = default)
        => Task.FromResult(CrmReadResult<CrmBusinessCycleSummary>.Fail("Business cycle counts are not supported by this connector."));

    /// <summary>
    /// A null scope is passed through, and its meaning is left to the implementation.
    /// </summary>
    Task<CrmReadResult<CrmOntologyTypesResponse>> GetOntologyTypesAsync(CrmConnection connection, string? scope = null, CancellationToken ct = default)
        => Task.FromResult(CrmReadResult<CrmOntologyTypesResponse>.Fail("Ontology types are not supported by this connector."));

    Task<CrmReadResult<CrmOntologyObjectResponse>> GetOntologyObjectAsync(
        CrmConnection connection,
        string typeId,
        string recordId,
        CancellationToken ct = default)
        => Task.FromResult(CrmReadResult<CrmOntologyObjectResponse>.Fail("Ontology object lookup is not supported by this connector."));

    /// <summary>
    /// Like the other optional lookups, this fails with a message by default instead of returning
    /// an empty response.
    /// </summary>
    Task<CrmReadResult<CrmClientResolveResponse>> ResolveClientObjectsAsync(
        CrmConnection connection,
        CrmClientResolveRequest request,
        CancellationToken ct = default)
        => Task.FromResult(CrmReadResult<CrmClientResolveResponse>.Fail("Client ontology resolution is not supported by this connector."));
}
