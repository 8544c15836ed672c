namespace SydeTor.Mcp.ExternalClients;

public enum ExternalMcpClientConnectionState
{
    NotInstalled,
    NotConnected,
    Connected,
    /// <summary>The client entry exists but no longer matches <see cref="SkillMcpLauncher"/>'s
    /// current contract (paths, arguments, or transport).</summary>
    NeedsUpdate,
    /// <summary>Codex-style TOML only: the SydeTor table exists and contains no conflicting
    /// MCP settings, but tool approval has no server-wide key and is deliberately never rewritten.
    /// </summary>
    Configured,
    ConfigProblem
}

/// <summary>The executable form to which one user click can safely roll a document.</summary>
public enum ExternalMcpClientConfigKind
{
    /// <summary>Claude Desktop / Kimi / Qwen / VS Code: top-level <c>mcpServers</c> JSON.</summary>
    JsonMcpServers,
    /// <summary>Codex CLI: bounded TOML tables.</summary>
    CodexToml
}

public enum ExternalMcpClientPlatform
{
    Windows,
    MacOS,
    Linux
}

/// <summary>Document states shared by every supported client syntax.</summary>
public enum McpClientConfigDocumentState
{
    Absent,
    Desired,
    Outdated,
    Invalid,
}

/// <summary>
/// Refused means the document had conflicting content and was left untouched, never partly
/// rewritten.
/// </summary>
public enum McpClientConfigEditOutcome
{
    Changed,
    Unchanged,
    Refused,
}

public enum McpClientConfigWriteOutcome
{
    Changed,
    Unchanged,
    /// <summary>
    /// Refused comes from the edit itself; Failed is kept separate for the write step.
    /// </summary>
    Refused,
    Failed,
}

/// <summary>
/// Provider decimation: one client syntax behind a small, value-returning boundary. Unknown
/// JSON keys, unrelated settings, and out-of-table comments are never accepted as authority
/// for maintenance; conflicts are reported as <see cref="McpClientConfigEditOutcome.Refused"/>.
/// </summary>
public interface IMcpClientConfigFormat
{
    McpClientConfigInspection Inspect(string document, string serverName);

    McpClientConfigEdit Upsert(
        string document,
        string serverName,
        McpServerLaunchEntry entry,
        McpClientConfigTextStyle style);

    McpClientConfigEdit Remove(
        string document,
        string serverName,
        McpClientConfigTextStyle style);
}

public enum ExternalMcpClientChangeOutcome
{
    Connected,
    AlreadyConnected,
    Disconnected,
    AlreadyDisconnected,
    /// <summary>
    /// Set when no server entry can be described, so nothing is written to the client.
    /// </summary>
    ServerUnavailable,
    ClientNotFound,
    /// <summary>The client exposes no writer this integration can honour.</summary>
    Refused,
    /// <summary>No bundled skill launcher was available to describe a correct entry.</summary>
    Failed
}

/// <summary>
/// Failure taxonomy for <see cref="Skills.Loading.McpConnectionProbe"/>. The public flow needs
/// a stable, diagnosable status without exposing raw child-process text (which may contain
/// credential-bearing paths or environment echoes).
/// </summary>
public enum McpConnectionProbeFailure
{
    /// <summary>
    /// None is the success value; every other member is a fixed category that carries no
    /// child-process text.
    /// </summary>
    None,
    /// <summary>The child executable could not be located on PATH.</summary>
    CommandNotFound,
    /// <summary>Process start failed for another reason (permissions, invalid working dir, …).</summary>
    StartFailed,
    /// <summary>The child exited before a protocol connect completed.</summary>
    ExitedEarly,
    /// <summary>The caller's timeout budget elapsed before connect completed.</summary>
    TimedOut,
    /// <summary>Connect or discovery threw an MCP/protocol-level error.</summary>
    ProtocolError,
    /// <summary>The caller requested cancellation.</summary>
    Cancelled
}

/// <summary>
/// Each TOML line is classified once, so edits can stay inside one table and leave comments and
/// unrelated tables byte-for-byte intact.
/// </summary>
internal enum TomlStatementKind
{
    Blank,
    Comment,
    Table,
    ArrayTable,
    KeyValue
}
