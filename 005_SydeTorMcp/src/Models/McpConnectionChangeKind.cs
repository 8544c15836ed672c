namespace SydeTor.Mcp.Models;

/// <summary>How a connection's live state changed since the host last looked.</summary>
public enum McpConnectionChangeKind
{
    Connected,
    Disconnected,
    /// <summary>A client reported a failure through its non-throwing contract; the message is
    /// included on the <see cref="McpConnectionChangeEvent"/>.</summary>
    Faulted,
    /// <summary>A connected server announced tool-list changes (see
    /// <see cref="Core.McpConnectionManager"/> notification debounce). Hosts may fold these into
    /// their own refresh UI; the connector-side cache is invalidated at detection time so a
    /// later re-fetch can never resurrect the pre-change inventory.</summary>
    ToolsChanged
}
