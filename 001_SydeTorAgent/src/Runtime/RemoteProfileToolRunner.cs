/*
 * Runs one tool call for a connected profile by wrapping it in a one-tool agent session and turn
 * context, then handing a single request to the tool scheduler. RunAsync first rejects missing
 * authority fields and any side effect the invocation may not perform. It checks authority before
 * scheduling and again inside the scheduled callback. The callback makes the turn and approval
 * contexts ambient, runs guards for changing calls, and records a planned receipt followed by an
 * applied or failed one. The scheduler's record is reshaped into an anonymous result carrying
 * state, content and an uncertainty warning.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Abstractions.LlmRouting;
using Microsoft.Extensions.DependencyInjection;

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Executes one connected-profile tool invocation through the durable tool scheduler.
/// </summary>
public sealed class RemoteProfileToolRunner(
    IServiceProvider services,
    IToolSchedulerFactory schedulers,
    ICurrentTurnContextAccessor turns)
{
    /// <summary>
    /// Web defaults write property names in camel case, so a result member named Success or IsError
    /// is serialized as success or isError, which is what the failure check below reads.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task<object> RunAsync(
        ToolDescriptor descriptor,
        JsonObject input,
        RemoteProfileInvocation invocation,
        Func<CancellationToken, Task> validateAuthority,
        Func<RemoteProfileOperationReceipt, CancellationToken, Task> recordReceipt,
        CancellationToken ct)
    {
        // An empty ID or a blank user request stops the call before input parsing or any authority
        // callback runs.
        if (invocation.ProfileId == Guid.Empty
            || invocation.GrantId == Guid.Empty
            || invocation.OperationId == Guid.Empty
            || string.IsNullOrWhiteSpace(invocation.UserRequest))
            throw new InvalidOperationException("Profile operation authority is required.");

        var typed = RemoteProfileToolPolicy.ReadInput(descriptor, input, invocation.Reach);
        // The side effect is derived from the typed input, so one tool can differ per call
        // depending on its arguments.
        var sideEffect = descriptor.EffectiveSideEffect(typed);
        // Exec is always refused; a ReadOnly invocation also refuses anything other than None, so
        // a write tool called with ReadOnly set throws here.
        if (sideEffect == ToolSideEffect.Exec
            || (invocation.ReadOnly && sideEffect != ToolSideEffect.None))
            throw new InvalidOperationException("The read operation cannot change data.");

        // The "N" format gives 32 hex digits without hyphens; every operation under the same grant
        // shares this conversation ID.
        var conversation = "remote-profile:" + invocation.GrantId.ToString("N");
        // Only this descriptor's tool ID is admitted for the turn.
        var context = new CurrentTurnContext(
            conversation,
            invocation.OperationId,
            invocation.ProfileId,
            null,
            null,
            invocation.AllowedSourceAccountIds,
            invocation.UserRequest,
            new CurrentTurnToolAccessState(),
            AgentCommunicationScopeKind.TrustedProfileWide,
            invocation.Authority,
            true,
            null,
            false)
        {
            AdmittedToolIds = new HashSet<string>(StringComparer.Ordinal) { descriptor.ToolId }
        };
        // The session exposes only this tool, and the user request is its only transcript message.
        var session = new AgentSession
        {
            ConversationId = conversation,
            TurnId = invocation.OperationId.ToString("D"),
            TurnContext = context,
            UserRequestAuthorized = true,
            Transcript = [ChatMessage.Text(ChatRole.User, invocation.UserRequest)],
            Tools = [descriptor],
            Profile = new()
            {
                Id = invocation.ProfileId,
                Name = "Connected profile",
                SystemPrompt = string.Empty,
                EnabledToolIds = [descriptor.ToolId]
            }
        };
        // A failure at this point propagates to the caller, unlike the re-check inside the
        // scheduled callback.
        await validateAuthority(ct);
        var scheduler = schedulers.Create(session);
        var identity = ToolScheduleIdentity.For(session);
        // A read without side effects runs under a fresh turn, so an earlier replay or
        // lock for the same operation ID never makes it look already completed.
        if (sideEffect == ToolSideEffect.None)
            identity = identity with { Turn = Guid.NewGuid().ToString("D") };
        // The scheduler receives one request with the ID "operation"; it uses the descriptor's
        // scheduling options when present and defaults otherwise.
        var records = await scheduler.RunAsync(identity,
        [
            new ToolScheduleRequest("operation", descriptor.ToolId, input,
                descriptor.Scheduling?.Invoke(input) ?? new(),
                async token =>
                {
                    // Authority may be lost between scheduling and execution; a failed re-check
                    // becomes an undispatched error result, while cancellation still propagates.
                    try { await validateAuthority(token); }
                    catch (Exception error) when (error is not OperationCanceledException)
                    {
                        return new ScheduledToolResult(
                            "The profile connection was revoked or is unavailable.",
                            IsError: true, WasDispatched: false);
                    }
                    // The operation's turn context is ambient for the duration of the call.
                    var previousContext = turns.Current;
                    turns.Current = context;
                    try
                    {
                        // Guards run only for calls that change data, and the first guard that
                        // blocks ends the call.
                        if (sideEffect != ToolSideEffect.None)
                            foreach (var guard in services.GetServices<IToolInvocationGuard>())
                            {
                                var decision = await guard.InspectAsync(new(
                                    descriptor.ToolId, sideEffect, typed, conversation, session.Transcript, null), token);
                                // A guard demanding approval passes only when the owner approved;
                                // its BlockReason is appended to the message.
                                if (!decision.Allowed || decision.RequiresApproval && !invocation.OwnerApproved)
                                    return new ScheduledToolResult(
                                        "The existing action checks require clarification. " + decision.BlockReason,
                                        IsError: true, WasDispatched: false);
                            }
                        // The approval is scoped to this operation and removed when the try block
                        // exits, restoring the prior value.
                        using var _ = ToolApprovalContextAccessor.Push(new(
                            "profile-operation:" + invocation.OperationId.ToString("D"),
                            Approved: true, invocation.Authority, "operation", context.ToolAccessState,
                            invocation.UserRequest));
                        // The planned receipt is written before the tool runs, so a crash during
                        // the call still leaves a record of the attempt.
                        await recordReceipt(Receipt("planned"), token);
                        var result = await descriptor.Invoke(typed, token);
                        var serialized =
                            JsonSerializer.Serialize(result, Json);
                        // A top-level success=false or isError=true member marks the invocation as failed.
                        using var preview = JsonDocument.Parse(serialized);
                        // Results that are not JSON objects, such as arrays or strings, are never
                        // marked failed.
                        var failed = preview.RootElement.ValueKind == JsonValueKind.Object &&
                            ((preview.RootElement.TryGetProperty("success", out var outcome)
                                  && outcome.ValueKind == JsonValueKind.False)
                            || (preview.RootElement.TryGetProperty("isError", out var transport)
                                && transport.ValueKind == JsonValueKind.True));
                        await recordReceipt(Receipt(failed ? "failed" : "applied"), token);
                        return new ScheduledToolResult(serialized, failed,
                            WasDispatched: true);
                    }
                    catch (Exception error) when (error is not OperationCanceledException)
                    {
                        // Passing CancellationToken.None keeps the failure receipt independent of
                        // the call's token; only the exception type name is stored before the
                        // exception is rethrown to the scheduler.
                        await recordReceipt(Receipt("failed", error.GetType().Name), CancellationToken.None);
                        throw;
                    }
                    finally
                    {
                        turns.Current = previousContext;
                    }
                })
        ], ct, null);
        // Single throws unless the scheduler returns exactly one record.
        var record = records.Single();
        RemoteProfileOperationReceipt Receipt(string state, string? error = null) => new(
            descriptor.ToolId, invocation.OperationId, sideEffect, state,
            error) { Authority = invocation.Authority };
        // If the record has no result, IsError defaults to true and WasDispatched to false; the
        // warning appears only for the Uncertain state.
        return new
        {
            invocation.OperationId,
            descriptor.ToolId,
            State = record.State.ToString(),
            Result = record.Result?.Content,
            IsError = record.Result?.IsError ?? true,
            WasDispatched = record.Result?.WasDispatched ?? false,
            Warning = record.State == ScheduledToolState.Uncertain
                ? "Outcome is uncertain. Inspect the actual target; do not repeat this action with a fresh operation ID."
                : null
        };
    }
}
