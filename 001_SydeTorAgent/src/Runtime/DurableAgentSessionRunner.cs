/*
 * Wraps an engine's event stream so each turn leaves an ordered record in the thread event store.
 * Both RunAsync overloads pass the engine's stream to RunCoreAsync. RunCoreAsync writes a
 * TurnStarted fact, then appends the mapper's projected facts for each engine event before
 * yielding that event. If no completed, errored or abandoned fact was written by the time
 * enumeration stops, the finally block records the turn as abandoned.
 */
using System.Runtime.CompilerServices;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.Runtime;

/// <summary>Runs an in-memory <see cref="AgentSession"/> and commits its live projection facts through the single thread writer.</summary>
public sealed class DurableAgentSessionRunner : IDurableAgentSessionRunner
{
    private IToolUseAgentEngine engine;
    private ITurnEventMapper mapper;
    private IAgentThreadEventStore threadEvents;

    /// <summary>Creates a runner for one engine/mapper/event-store composition.</summary>
    public DurableAgentSessionRunner(
        IToolUseAgentEngine engine,
        ITurnEventMapper mapper,
        IAgentThreadEventStore threadEvents)
    {
        this.engine = engine;
        this.mapper = mapper;
        this.threadEvents = threadEvents;
    }

    /// <summary>Streams one text turn and appends each live-compatible event before forwarding it.</summary>
    public IAsyncEnumerable<AgentChatEvent> RunAsync(
        AgentSession session,
        string userMessage,
        DurableAgentSessionTurn turn,
        CancellationToken ct = default)
        => RunCoreAsync(session, engine.RunAsync(session, userMessage, ct), turn, ct);

    /// <summary>Streams one neutral multimodal turn and persists only sanitized text/diagnostics.</summary>
    public IAsyncEnumerable<AgentChatEvent> RunAsync(
        AgentSession session,
        ChatMessage userMessage,
        DurableAgentSessionTurn turn,
        CancellationToken ct = default)
        => RunCoreAsync(session, engine.RunAsync(session, userMessage, ct), turn, ct);

    /// <summary>Maps engine events, persists them in order, and folds a missing terminal into an abandoned cancellation fact.</summary>
    private async IAsyncEnumerable<AgentChatEvent> RunCoreAsync(
        AgentSession session,
        IAsyncEnumerable<AgentChatEvent> source,
        DurableAgentSessionTurn turn,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // As an async iterator, these checks and the TurnStarted write run only when the caller
        // first enumerates, not when RunAsync returns.
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(turn);
        // The session's conversation must equal the durable thread, compared ordinally, or the
        // turn fails before anything is appended.
        if (!string.Equals(session.ConversationId, turn.ThreadId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Session conversation '{session.ConversationId}' does not match durable thread '{turn.ThreadId}'.");
        }
        // One timestamp is taken per turn and shared by every projected fact through the mapping
        // context.
        var timestamp = DateTime.UtcNow;
        var context = new TurnMappingContext(turn.StreamTurnId, session.Profile.Id, session.Profile.Name, timestamp);
        // TurnStarted takes ordinal 0 and each later append takes the next number, so the ids read
        // "<turn>:session:0", ":1", ":2" and so on.
        long eventOrdinal = 0;
        bool terminalPersisted = false;

        await threadEvents.AppendAsync(turn.ThreadId, turn.TurnId,
                EventId(turn.TurnId, eventOrdinal++),
                new TurnStarted(turn.StreamTurnId, session.Profile.Id, session.Profile.Name))
            .ConfigureAwait(false);

        try
        {
            await foreach (var evt in source.WithCancellation(ct).ConfigureAwait(false))
            {
                foreach (var projected in mapper.Map(evt, context))
                {
                    await threadEvents.AppendAsync(turn.ThreadId, turn.TurnId,
                            EventId(turn.TurnId, eventOrdinal++), projected)
                        .ConfigureAwait(false);

                    // One terminal fact from any mapped event is enough to suppress the abandoned
                    // fact in the finally block.
                    terminalPersisted |= projected is TurnCompleted or TurnErrored or TurnAbandoned;
                }
                // The event is yielded only after all its projected facts are appended, so callers
                // never see an event ahead of its stored record.
                yield return evt;
            }
        }
        finally
        {
            // This runs on normal end, exception, cancellation or early disposal by the consumer;
            // eventOrdinal already holds the next unused ordinal.
            if (!terminalPersisted)
            {
                await threadEvents.AppendAsync(turn.ThreadId, turn.TurnId,
                        EventId(turn.TurnId, eventOrdinal),
                        new TurnAbandoned(turn.StreamTurnId,
                            ct.IsCancellationRequested
                                ? "Agent execution was cancelled."
                                : "Agent execution ended without a terminal event."))
                    .ConfigureAwait(false);
            }
        }
    }

    /// <summary>Derives a deterministic append identity for replay-safe turn writes.</summary>
    private static string EventId(Guid turnId, long ordinal)
        => $"{turnId:N}:session:{ordinal}";
}
