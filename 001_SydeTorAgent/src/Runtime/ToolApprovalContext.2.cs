namespace SydeTor.Agent.Runtime;

/// <summary>
/// Ambient approval context установлен runtime'ом к моменту вызова
/// IAgentToolDispatcher.InvokeAsync когда операция была разрешена через
/// permission-флоу. Null = direct (non-gated) path.
/// </summary>
public sealed record ToolApprovalContext(
    string RequestId,
    bool Approved,
    string Authority,
    string? Scope = null);
