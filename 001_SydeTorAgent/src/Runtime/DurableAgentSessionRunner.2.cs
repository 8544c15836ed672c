/*
 * Wraps the engine's event stream for one durable turn. It first writes a TurnStarted event. Each
 * engine event is then mapped to semantic events, and those are appended to the thread store
 * before the original event is passed to the caller. If no completed, errored or abandoned event
 * was seen, a TurnAbandoned record is appended at the end. Event ids combine the turn id with an
 * ordinal counter for the run.
 */
using System.Runtime.CompilerServices;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.ToolUseEngine;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Connects an AgentSession to a durable thread before the engine emits anything.
/// Events are observed while being persisted, so streaming output is not buffered until turn completion.
/// </summary>
public sealed class DurableAgentSessionRunner : IDurableAgentSessionRunner
{
    private readonly IToolUseAgentEngine _engine;
    private readonly ITurnEventMapper _mapper;
    private readonly IAgentThreadEventStore _threadEvents;

    public DurableAgentSessionRunner(IToolUseAgentEngine engine, ITurnEventMapper mapper, IAgentThreadEventStore threadEvents)
    {
        _engine = engine;
        _mapper = mapper;
        _threadEvents = threadEvents;
    }

    public IAsyncEnumerable<AgentChatEvent> RunAsync(AgentSession session, string userMessage, DurableAgentSessionTurn turn, CancellationToken ct = default) =>
        RunCoreAsync(session, _engine.RunAsync(session, userMessage, ct), turn, ct);

    public IAsyncEnumerable<AgentChatEvent> RunAsync(AgentSession session, ChatMessage userMessage, DurableAgentSessionTurn turn, CancellationToken ct = default) =>
        RunCoreAsync(session, _engine.RunAsync(session, userMessage, ct), turn, ct);

    /// <summary>
    /// Because this is an async iterator, the checks and the TurnStarted append run only when the
    /// caller starts enumerating.
    /// </summary>
    private async IAsyncEnumerable<AgentChatEvent> RunCoreAsync(
        AgentSession session,
        IAsyncEnumerable<AgentChatEvent> source,
        DurableAgentSessionTurn turn,
        [EnumeratorCancellation] CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(turn);
        // The session's conversation must be the durable thread, so events are never written into
        // another conversation's thread.
        if (!string.Equals(session.ConversationId, turn.ThreadId, StringComparison.Ordinal))
            throw new InvalidOperationException($"Session conversation '{session.ConversationId}' does not match durable thread '{turn.ThreadId}'.");

        var context = new TurnMappingContext(turn.StreamTurnId, session.Profile.Id, session.Profile.Name, DateTime.UtcNow);
        long ordinal = 0;
        var terminal = false;

        // Store writes use CancellationToken.None so that a cancelled caller cannot leave the turn
        // partly recorded; ordinal 0 is always TurnStarted.
        await _threadEvents.AppendAsync(turn.ThreadId, turn.TurnId, EventId(turn.TurnId, ordinal++),
            new TurnStarted(turn.StreamTurnId, session.Profile.Id, session.Profile.Name), CancellationToken.None).ConfigureAwait(false);

        try
        {
            await foreach (var agentEvent in source.WithCancellation(ct).ConfigureAwait(false))
            {
                foreach (var semanticEvent in _mapper.Map(agentEvent, context))
                {
                    await _threadEvents.AppendAsync(turn.ThreadId, turn.TurnId, EventId(turn.TurnId, ordinal++), semanticEvent, CancellationToken.None).ConfigureAwait(false);
                    terminal |= semanticEvent is TurnCompleted or TurnErrored or TurnAbandoned;
                }
                // The event is yielded only after its mapped events are stored, so anything the
                // caller sees is already durable.
                yield return agentEvent;
            }
        }
        finally
        {
            // This block runs on normal completion, on an exception, and when the caller stops
            // enumerating early; the reason text depends on whether ct was cancelled.
            if (!terminal)
                await _threadEvents.AppendAsync(
                    turn.ThreadId,
                    turn.TurnId,
                    EventId(turn.TurnId, ordinal++),
                    new TurnAbandoned(
                        turn.StreamTurnId,
                        ct.IsCancellationRequested ? "Agent execution was cancelled." : "Agent execution ended without a terminal event."),
                    CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// For example, ordinal 3 gives the turn id as 32 hex digits followed by ":session:3".
    /// </summary>
    private static string EventId(Guid turnId, long ordinal) => $"{turnId:N}:session:{ordinal}";
}
