using System.Text.Json.Nodes;
using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.Runtime;

/// <summary>Streamed assistant text fragment.</summary>
public sealed record TextChunk(string TurnId, string Delta) : TurnEvent(TurnId);

/// <summary>Streamed reasoning/thinking fragment.</summary>
public sealed record ReasoningChunk(string TurnId, string Delta) : TurnEvent(TurnId);

/// <summary>
/// The model announced it is about to call <paramref name="ToolName"/> with the given input.
/// Surfaced BEFORE permission checks / execution, so a permission gate can prompt on it.
/// </summary>
public sealed record ToolCallStarted(
    string TurnId,
    string ToolCallId,
    string ToolName,
    JsonObject Input) : TurnEvent(TurnId)
{
    /// <summary>
    /// Optional and null unless set by initializer; it is not part of the positional record
    /// members.
    /// </summary>
    public ToolSideEffect? SideEffect { get; init; }
}

/// <summary>Raw provider input_json_delta fragment for an in-progress native tool call.</summary>
public sealed record ToolCallInputDelta(
    string TurnId,
    string ToolCallId,
    string JsonFragment) : TurnEvent(TurnId);

/// <summary>
/// A tool call finished (or was denied / failed). For error tool calls the result content is set
/// and surfaced as the tool_result with is_error=true.
/// </summary>
public sealed record ToolCallCompleted(
    string TurnId,
    string ToolCallId,
    string ToolName,
    string Result,
    bool IsError,
    TimeSpan Elapsed) : TurnEvent(TurnId)
{
    /// <summary>
    /// Defaults to true, so a completion built without this initializer counts as dispatched; only
    /// an explicit false marks a call that never ran, such as a denied one.
    /// </summary>
    public bool WasDispatched { get; init; } = true;
    /// <summary>
    /// These flags default to false and are set only by initializer, never by the positional
    /// constructor.
    /// </summary>
    public bool LocalProcessCompleted { get; init; }
    public bool WorkspaceChangeObserved { get; init; }
    public bool PermissionDeniedByUser { get; init; }
    /// <summary>
    /// Set independently of the matching ToolCallStarted; nothing here carries that value over.
    /// </summary>
    public ToolSideEffect? SideEffect { get; init; }
}

/// <summary>
/// 推理阶段的可见提示。已经闭合的推理（如 <c>&lt;think&gt;…&lt;/think&gt;</c> 块、follow-up
/// 供给里被剥掉的内部内容）不再以原文流出，而是改发这个事件，让有观感的宿主把"它还在
/// 推理"显示出来，同时并不暴露原始链路。<paramref name="Summary"/> 为可选的归纳文本；
/// 缺省时宿主诚实地报告一份不透明的"Reasoning..."。终端宿主收到 <see cref="Agent.Render.TurnPhase.Thinking"/>，
/// JSON 消费者收到 <c>{"type":"thinking"}</c>。
/// </summary>
public sealed record Thinking(string TurnId, string? Summary = null) : TurnEvent(TurnId);
