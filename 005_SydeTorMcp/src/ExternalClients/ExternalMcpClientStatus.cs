namespace SydeTor.Mcp.ExternalClients;

/// <summary>
/// Where an external client stands with regard to a SydeTor server.
/// </summary>
public sealed record ExternalMcpClientStatus(
    ExternalMcpClientLocation Location,
    ExternalMcpClientConnectionState State,
    McpServerLaunchEntry? ConfiguredEntry,
    string? Problem)
{
    /// <summary>
    /// Each property takes the positional value of the same name.
    /// </summary>
    public ExternalMcpClientLocation Location { get; init; } = Location;

    /// <summary>
    /// In ConfigProblem, ConfiguredEntry may still be set when the entry was readable but the file
    /// cannot be edited.
    /// </summary>
    public ExternalMcpClientConnectionState State { get; init; } = State;

    /// <summary>The entry the client itself reads under the server's name, when it has one.</summary>
    public McpServerLaunchEntry? ConfiguredEntry { get; init; } = ConfiguredEntry;

    /// <summary>Set in <see cref="ExternalMcpClientConnectionState.ConfigProblem"/>.</summary>
    public string? Problem { get; init; } = Problem;
}

/// <summary>How a connection or disconnection resolved.</summary>
public sealed record ExternalMcpClientChangeResult(
    ExternalMcpClientChangeOutcome Outcome,
    ExternalMcpClientLocation Location,
    string? BackupPath = null,
    string? Problem = null)
{
    public ExternalMcpClientChangeOutcome Outcome { get; init; } = Outcome;

    public ExternalMcpClientLocation Location { get; init; } = Location;

    /// <summary>The copy left of the file before it was changed, when one was made.</summary>
    public string? BackupPath { get; init; } = BackupPath;

    /// <summary>
    /// This is set for Refused and Failed, and for ServerUnavailable it carries the registration's
    /// reason.
    /// </summary>
    public string? Problem { get; init; } = Problem;

    /// <summary>Whether the client's configuration now is as the change asked.</summary>
    public bool Succeeded => Outcome is ExternalMcpClientChangeOutcome.Connected
        or ExternalMcpClientChangeOutcome.AlreadyConnected
        or ExternalMcpClientChangeOutcome.Disconnected
        or ExternalMcpClientChangeOutcome.AlreadyDisconnected;
}
