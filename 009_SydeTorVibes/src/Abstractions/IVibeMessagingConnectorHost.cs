using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Abstractions;

/// <summary>
/// Host services used by app-owned messaging connectors. Implementations must
/// enforce the declared connector workflow, linked entity, and capability NSA
/// limits before returning data through these methods.
/// </summary>
public interface IVibeMessagingConnectorHost
{
    /// <summary>
    /// Every member takes the app definition plus a connectorId, so the host applies the declared
    /// workflow, linked entity and NSA limits per app and per connector before anything is
    /// returned.
    /// </summary>
    Task<VibeConnectorListResult> ListAsync(VibeAppDefinition app, CancellationToken ct = default);
    Task<VibeConnectorAccountResult> EnsureAccountAsync(VibeAppDefinition app, string connectorId, VibeConnectorAccountRequest request, CancellationToken ct = default);
    Task<VibeConnectorIngestResult> IngestMessageAsync(VibeAppDefinition app, string connectorId, VibeConnectorInboundMessage message, CancellationToken ct = default);
    Task<VibeConnectorSendResult> SendMessageAsync(VibeAppDefinition app, string connectorId, VibeConnectorOutboundMessage message, CancellationToken ct = default);
    Task<VibeConnectorHealthResult> ReportHealthAsync(VibeAppDefinition app, string connectorId, VibeConnectorHealthReport report, CancellationToken ct = default);
}
