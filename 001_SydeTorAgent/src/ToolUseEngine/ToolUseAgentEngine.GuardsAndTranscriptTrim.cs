/*
 * Checks tool calls before they run, builds their approval metadata, and trims the transcript so
 * provider requests fit the context window. A call first passes the optional invocation guard,
 * then any object action binding (target lookup, state, version and object rules). Calls that need
 * approval get a permission, a label and a short call summary, chosen from the descriptor or from
 * the effective side effect. The transcript helpers either measure size or edit the list in place
 * and return the characters freed. They share the ContextFitFloorCharacters threshold and treat
 * content starting with "[earlier " as an existing stub; all but the first leave messages from the
 * latest assistant tool-use message onward unchanged.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Abstractions.Ontology;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Continual;
using SydeTor.Agent.Ontology;
using SydeTor.Agent.Runtime;
using SydeTor.Agent.Tools;
using SydeTor.Skills.Models;

namespace SydeTor.Agent.ToolUseEngine;

public sealed partial class ToolUseAgentEngine : IToolUseAgentEngine
{
    /// <summary>
    /// Runs the configured tool invocation guard for one tool call. Calls that do not
    /// require the guard are only inspected when the guard opts in to read-only
    /// inspection; in that case only a declined recovery redirect is returned and any
    /// failure is logged and ignored. Guarded calls escalate to explicit approval when
    /// the guard throws. Returns null to proceed to execution.
    /// </summary>
    private async Task<ToolGuardDecision?> CheckToolGuardAsync(
        AgentSession session,
        ToolDescriptor descriptor,
        object typedInput,
        JsonObject rawInput,
        CancellationToken ct)
    {
        // With no guard configured nothing is inspected and every call proceeds straight to
        // execution.
        if (_guard is null)
        {
            return null;
        }

        // The read-only tool ID set goes to the guard on both paths, so it is built before the
        // branch.
        var readOnlyIds = BuildPureReadOnlyToolIdSet(session);
        var effectiveSideEffect = descriptor.EffectiveSideEffect(typedInput);
        // The side effect is computed from the typed input, so one tool can need the guard for
        // some arguments and skip it for others.
        if (!descriptor.RequiresInvocationGuard(typedInput, effectiveSideEffect))
        {
            // Calls that do not need the guard run unchecked unless the guard opts in to
            // inspecting them.
            if (!_guard.InspectsReadOnlyCalls)
            {
                return null;
            }

            try
            {
                // ReadOnlyLoopCheckOnly marks this as the lighter read-only inspection rather than
                // a full guarded check.
                var readDecision = await _guard.InspectAsync(new ToolInvocationRequest(
                        descriptor.ToolId,
                        effectiveSideEffect,
                        typedInput,
                        session.ConversationId,
                        session.Transcript,
                        session.Profile.SystemPrompt)
                    {
                        ReadOnlyLoopCheckOnly = true,
                        ReadOnlyToolIds = readOnlyIds,
                        RawInput = rawInput
                    },
                    ct).ConfigureAwait(false);
                // Only a refusal that is also a recovery redirect is passed on; any other
                // read-only verdict, including a plain refusal, lets the call run.
                return readDecision is { Allowed: false, IsRecoveryRedirect: true }
                    ? readDecision
                    : null;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The filter rethrows only when this call's token was cancelled; an
                // OperationCanceledException raised for another reason is handled by the general
                // catch and fails open here.
                throw;
            }
            catch (Exception ex)
            {
                // Opt-in read-only inspection fails open.
                _logger.LogWarning(
                    ex,
                    "Opt-in read-only tool invocation guard threw for '{Tool}' (conversation {Conversation}, guard {Guard}); failing open.",
                    descriptor.ToolId,
                    session.ConversationId ?? "(none)",
                    _guard.GetType().Name);
                return null;
            }
        }

        try
        {
            // On the guarded path the guard's decision is returned as it is, so a null from the
            // guard also means proceed.
            return await _guard.InspectAsync(new ToolInvocationRequest(
                    descriptor.ToolId,
                    effectiveSideEffect,
                    typedInput,
                    session.ConversationId,
                    session.Transcript,
                    session.Profile.SystemPrompt)
                {
                    ReadOnlyToolIds = readOnlyIds,
                    RawInput = rawInput
                },
                ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // As above, only a cancellation of this token escapes; other cancellation exceptions
            // are treated as guard failures.
            throw;
        }
        catch (Exception ex)
        {
            // Fail to escalation, not to allow: a guard that throws has not
            // inspected the call, so continuing to execution would bypass it.
            _logger.LogError(
                ex,
                "Tool invocation guard threw for '{Tool}' (side effect {SideEffect}, conversation {Conversation}, guard {Guard}); escalating to explicit approval because the taint check did not run",
                descriptor.ToolId,
                effectiveSideEffect,
                session.ConversationId ?? "(none)",
                _guard.GetType().Name);
            // An escalation decision stops automatic execution, so a failed guard always ends in a
            // user approval prompt rather than a silent allow.
            return ToolGuardDecision.Escalate(
                "The safety guard that checks whether this action was authored by untrusted third-party content failed to run, so the call is unverified. Explicit user approval is required for this call.");
        }
    }

    /// <summary>
    /// Applies the descriptor's action binding to the call: finds the target object, checks that it
    /// exists and is in an allowed state, checks its expected version, then runs the object rules.
    /// Every missing piece of setup means allow rather than deny.
    /// </summary>
    private static async Task<ObjectRuleDecision> CheckObjectActionBindingAsync(
        AgentSession session,
        ToolDescriptor descriptor,
        JsonObject input,
        IObjectViewProvider? viewProvider,
        IObjectRuleEvaluator? ruleEvaluator,
        CancellationToken ct)
    {
        // Tools without an action binding are not tied to an object and skip every check below.
        var binding = descriptor.ActionBinding;
        if (binding is null)
        {
            return ObjectRuleDecision.Allowed();
        }

        // With neither a view provider nor a rule evaluator there is nothing to check against, so
        // the call is allowed.
        if (viewProvider is null && ruleEvaluator is null)
        {
            return ObjectRuleDecision.Allowed();
        }

        // The target comes from the call input or, failing that, from the session's active object
        // reference.
        var targetRef = OntologyObjectToolFilter.ResolveTargetObjectRef(
            binding,
            input,
            session.ActiveObjectRef);
        // A binding whose target cannot be resolved from input or session is allowed rather than
        // denied.
        if (targetRef is null)
        {
            return ObjectRuleDecision.Allowed();
        }

        ObjectView? view;
        // With a view provider, the target is loaded and checked for existence, state and version
        // before any rule runs; each check denies with its own code.
        if (viewProvider is not null)
        {
            view = await viewProvider.GetObjectViewAsync(targetRef, ct).ConfigureAwait(false);
            // A null view covers both a missing record and one outside the caller's access scope,
            // and the denial text names both.
            if (view is null)
            {
                return ObjectRuleDecision.Denied(
                    "object_not_found",
                    $"Target {binding.TargetTypeId} '{targetRef.RecordId}' was not found or is outside your access scope.");
            }

            // State is checked before version, so a record in a disallowed state reports
            // invalid_state even when its version also differs.
            if (!OntologyObjectToolFilter.IsStateAllowed(binding, view.State))
            {
                const string code = "invalid_state";
                return ObjectRuleDecision.Denied(
                    code,
                    $"Tool '{descriptor.ToolId}' is not permitted while {binding.TargetTypeId} is in state '{view.State ?? "(none)"}'.");
            }

            // The version check runs only when the binding names a version parameter, the input
            // holds a scalar string there, and the view has a version. The comparison is exact and
            // ordinal: expected "7" against current "8", or "v7" against "V7", gives
            // version_conflict.
            if (!string.IsNullOrWhiteSpace(binding.ExpectedVersionParameter)
                && OntologyObjectToolFilter.TryReadScalarString(
                    input,
                    binding.ExpectedVersionParameter,
                    out var expectedVersion)
                && view.Ref.Version is not null
                && !string.Equals(expectedVersion, view.Ref.Version, StringComparison.Ordinal))
            {
                return ObjectRuleDecision.Denied(
                    "version_conflict",
                    $"Expected version '{expectedVersion}' does not match current version '{view.Ref.Version}'. Reload the record first.");
            }
        }
        else
        {
            // Without a view provider, state and version checks are skipped and
            // rules are evaluated against a minimal view of the target reference.
            view = new ObjectView(
                targetRef,
                targetRef.RecordId,
                null,
                new Dictionary<string, JsonElement>(StringComparer.Ordinal),
                Array.Empty<ObjectLinkInstance>(),
                Array.Empty<ObjectSourceRef>());
        }

        // Without an evaluator, the existence, state and version checks above are the only gates.
        if (ruleEvaluator is null)
        {
            return ObjectRuleDecision.Allowed();
        }

        // Rules see the loaded view (or the minimal one), the tool ID, the binding and the raw
        // input, and their decision is returned unchanged.
        return await ruleEvaluator.EvaluateAsync(
            new ObjectRuleContext(view, descriptor.ToolId, binding, input),
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Picks the permission a call must be approved under. A descriptor's configured approval is
    /// returned as it is and skips the side-effect mapping. Otherwise read-only calls and unknown
    /// side effects need no permission (null), and each other side effect maps to a fixed
    /// permission.
    /// </summary>
    private static SkillPermission? BuildPermissionForTool(
        ToolDescriptor descriptor,
        ToolSideEffect effectiveSideEffect)
    {
        if (descriptor.Approval is { } approval)
        {
            return approval.Permission;
        }

        // Each case builds a new SkillPermission, so callers never share an instance between
        // calls.
        return effectiveSideEffect switch
        {
            ToolSideEffect.ReadOnly => null,
            ToolSideEffect.WritesLocal => new SkillPermission
            {
                PermissionId = "tool.write_local",
                Name = "Write Local Data",
                Description = "Create or modify local files, app data, settings, records, or artifacts.",
                Level = PermissionLevel.Write
            },
            ToolSideEffect.ExternalSend => new SkillPermission
            {
                PermissionId = "tool.external_send",
                Name = "Send Data Externally",
                Description = "Send data to an external service, website, API, account, or browser session.",
                Level = PermissionLevel.ExternallyVisibleWrite
            },
            ToolSideEffect.Destructive => new SkillPermission
            {
                PermissionId = "tool.destructive",
                Name = "Run Destructive Tool",
                Description = "Perform irreversible or hard-delete operations.",
                Level = PermissionLevel.Destructive
            },
            ToolSideEffect.Exec => CodeExecutionPermission(),
            _ => null
        };
    }

    /// <summary>
    /// Code execution is given the Destructive level, the same as hard-delete tools, and not a
    /// level of its own.
    /// </summary>
    private static SkillPermission CodeExecutionPermission()
    {
        return new SkillPermission
        {
            PermissionId = "tool.code.execute",
            Name = "Execute Code",
            Description = "Run generated or user-requested code through this app's tools.",
            Level = PermissionLevel.Destructive
        };
    }

    /// <summary>
    /// Gives the short label shown for a tool in approval prompts.
    /// </summary>
    private static string ToolApprovalDisplayName(ToolDescriptor descriptor, ToolSideEffect effectiveSideEffect)
    {
        // A configured name is used only when it is non-empty; an empty string falls through to
        // the side-effect label.
        if (descriptor.Approval?.DisplayName is { Length: > 0 } configured)
        {
            return configured;
        }

        // ReadOnly and any unlisted side effect fall back to the raw tool ID.
        return effectiveSideEffect switch
        {
            ToolSideEffect.WritesLocal => "Local write tool",
            ToolSideEffect.ExternalSend => "External action tool",
            ToolSideEffect.Destructive => "Destructive tool",
            ToolSideEffect.Exec => "Execution tool",
            _ => descriptor.ToolId
        };
    }

    /// <summary>
    /// Builds the one-line description of this specific call shown in the approval prompt.
    /// </summary>
    private static string BuildApprovalFunctionName(ToolDescriptor descriptor, object typedInput)
    {
        // Prefer the descriptor's own human-readable summary of the call.
        if (descriptor.Approval?.Summarize is { } summarize
            && summarize(typedInput) is { Length: > 0 } summary)
        {
            // A summary over 180 characters is cut: a 200-character summary becomes its first 180
            // characters plus "...", 183 in all.
            return TruncateValue(summary, 180);
        }

        return BuildGenericApprovalFunctionName(descriptor, typedInput);
    }

    /// <summary>
    /// The "..." is added after the cut, so the result can be up to max plus three characters; a
    /// value of exactly max length is returned unchanged.
    /// </summary>
    private static string TruncateValue(string value, int max)
    {
        return value.Length > max ? value[..max] + "..." : value;
    }

    /// <summary>
    /// Falls back to the tool ID, followed by the first useful string field of the input when one
    /// is found.
    /// </summary>
    private static string BuildGenericApprovalFunctionName(ToolDescriptor descriptor, object typedInput)
    {
        // The order sets priority: a call with both Path and Title shows the Path. Names are
        // matched exactly, and a property that is not a string, such as a list of recipients, is
        // skipped.
        var target = ReadFirstStringProperty(
            typedInput,
        [
            "To",
            "Recipient",
            "Recipients",
            "TargetFolder",
            "Folder",
            "Destination",
            "Url",
            "Path",
            "FilePath",
            "TargetPath",
            "Title",
            "Name",
            "Provider",
            "Action",
            "Selector",
            "UserRequest"
        ]);

        // The target is cut at 140 characters, so a 300-character Url shows as its first 140
        // characters plus "...".
        return string.IsNullOrWhiteSpace(target)
            ? descriptor.ToolId
            : descriptor.ToolId + ": " + TruncateValue(target, 140);
    }

    /// <summary>
    /// Returns the first listed property that has a non-blank string value, or null if none does.
    /// </summary>
    private static string? ReadFirstStringProperty(object input, IReadOnlyList<string> propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            var value = ReadStringProperty(input, propertyName);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Reads a public instance property by reflection on the runtime type, so it works for any
    /// input record without knowing its type.
    /// </summary>
    private static string? ReadStringProperty(object input, string propertyName)
    {
        // A missing property, a non-string value and a blank string all give null; a value found
        // is returned trimmed.
        var value = input.GetType().GetProperty(propertyName)?.GetValue(input) as string;
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Estimated character size of a transcript's live content. Tool-use inputs
    /// and structured parts are sized via their JSON encoding.
    /// </summary>
    internal static int CountTranscriptCharacters(IEnumerable<ChatMessage> transcript) =>
        transcript.Sum(message => message.Parts.Sum(part => part switch
        {
            TextPart text => text.Text.Length,
            ReasoningPart reasoning => reasoning.Text.Length,
            ResponsesReasoningPart reasoning => reasoning.Item.ToJsonString().Length,
            ResponsesCompactionPart compaction => compaction.Items.ToJsonString().Length,
            ResponsesOutputPart output => output.Items.ToJsonString().Length,
            ToolUsePart toolUse => toolUse.Id.Length + toolUse.Name.Length + toolUse.Input.ToJsonString().Length,
            ToolResultPart toolResult => toolResult.ToolUseId.Length + toolResult.Content.Length,
            ImagePart image => image.Base64Data.Length + image.MediaType.Length,
            _ => 0
        }));

    /// <summary>
    /// Context fit: replace the content of every tool result longer than the
    /// floor with a short stub that asks for a narrower re-run. Returns the
    /// number of characters freed.
    /// </summary>
    internal static int CompactToolResultsInPlace(IList<ChatMessage> transcript)
    {
        // Unlike the deduplicate and listing passes, this pass has no protected turn: it stubs
        // oversized results anywhere in the transcript, including the newest ones.
        var freedCharacters = 0;

        // The loop replaces items by index, so the caller's list object keeps its identity while
        // individual messages are swapped.
        for (var messageIndex = 0; messageIndex < transcript.Count; messageIndex++)
        {
            var message = transcript[messageIndex];
            if (message.Role != ChatRole.Tool)
            {
                continue;
            }

            var changed = false;
            var updatedParts = new List<ChatContentPart>(message.Parts.Count);
            foreach (var part in message.Parts)
            {
                // Every result above the floor is replaced, errors included; results at or under
                // the floor are kept as they are.
                if (part is ToolResultPart toolResult
                    && toolResult.Content.Length > ContextFitFloorCharacters)
                {
                    var stub =
                        $"[earlier tool result compacted: {toolResult.Content.Length} chars omitted to fit the context window. ";
                    var replacement = stub +
                                      "Re-run the tool with a narrower query (more specific filters, smaller LIMIT, fewer columns) if you still need this data.]";
                    // Freed characters are the old length minus the stub length, for example a
                    // 50,000-character result minus its stub of a little over 200 characters.
                    freedCharacters += toolResult.Content.Length - replacement.Length;
                    updatedParts.Add(toolResult with { Content = replacement });
                    changed = true;
                }
                else
                {
                    updatedParts.Add(part);
                }
            }

            // Untouched messages keep their original instance; only changed ones are rebuilt with
            // the new parts list.
            if (changed)
            {
                transcript[messageIndex] = message with { Parts = updatedParts };
            }
        }

        return freedCharacters;
    }

    /// <summary>
    /// Replace earlier duplicate read results before a provider request.
    /// Tool results from the latest assistant tool-use message onward are always
    /// retained; earlier results whose content or read passages already appear
    /// in a more recent result are replaced by a short stub.
    /// </summary>
    internal static int DeduplicateConsumedToolResultsInPlace(
        IList<ChatMessage> transcript,
        int currentTurnStart)
    {
        // Messages before currentTurnStart are never read or changed; a negative value is treated
        // as zero.
        var protectionStart = Math.Max(0, currentTurnStart);
        var retainedInputsStart = -1;
        // Finds the latest assistant message that makes a tool call; results at or after it are
        // kept in full.
        for (var messageIndex = transcript.Count - 1; messageIndex >= protectionStart; messageIndex--)
        {
            if (transcript[messageIndex].Role != ChatRole.Assistant)
            {
                continue;
            }

            if (transcript[messageIndex].Parts.Any(part => part is ToolUsePart))
            {
                retainedInputsStart = messageIndex;
                break;
            }
        }

        // This also covers the case where no such message exists (-1): with no earlier region to
        // trim, nothing is freed.
        if (retainedInputsStart <= protectionStart)
        {
            return 0;
        }

        // Maps each tool-use ID to its tool name so results can be labelled by tool. Calls before
        // protectionStart are not mapped, and their results are labelled "tool".
        var priorToolIdsByResultId = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var messageIndex = protectionStart; messageIndex < transcript.Count; messageIndex++)
        {
            foreach (var part in transcript[messageIndex].Parts)
            {
                if (part is ToolUsePart { Id: { } toolUseId } toolUse
                    && !string.IsNullOrWhiteSpace(toolUseId))
                {
                    priorToolIdsByResultId[toolUseId] = toolUse.Name;
                }
            }
        }

        // Passage IDs are compared case-insensitively, while fingerprints must match exactly.
        var retainedFileReadPassageIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var retainedFingerprints = new HashSet<string>(StringComparer.Ordinal);
        var freedCharacters = 0;

        // The scan runs from newest to oldest, so the sets hold what newer results have already
        // shown when an older result is reached.
        for (var messageIndex = transcript.Count - 1;
             messageIndex >= protectionStart;
             messageIndex--)
        {
            var message = transcript[messageIndex];
            if (message.Role != ChatRole.Tool)
            {
                continue;
            }

            // Retained results are still fed into the sets below, so they can cause older copies
            // to be stubbed, but they are never replaced themselves.
            var isRetainedCurrentResult = messageIndex >= retainedInputsStart;
            var changed = false;
            // For retained messages no new parts list is built; updatedParts stays null and the
            // ?.Add below does nothing.
            List<ChatContentPart>? updatedParts = isRetainedCurrentResult
                ? null
                : new List<ChatContentPart>(message.Parts.Count);

            foreach (var part in message.Parts)
            {
                // Errors, results at or under the floor, and existing "[earlier " stubs are
                // neither compared nor recorded.
                if (part is ToolResultPart toolResult
                    && !toolResult.IsError
                    && toolResult.Content.Length > ContextFitFloorCharacters
                    && !toolResult.Content.StartsWith("[earlier ", StringComparison.OrdinalIgnoreCase))
                {
                    var toolName = !string.IsNullOrEmpty(toolResult.ToolUseId)
                                   && priorToolIdsByResultId.TryGetValue(
                                       toolResult.ToolUseId,
                                       out var resolvedToolName)
                        ? resolvedToolName
                        : "tool";
                    // Each result gets its own passage set so that it can be checked against the
                    // shared set before being merged into it.
                    var resultPassageIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var containsReadPassageId = TryTrackReadPassageDiscovery(
                        toolName,
                        toolResult.Content,
                        resultPassageIds,
                        out _);
                    // The content is passed through NormalizeVolatileEvidenceWrappers before
                    // fingerprinting, and the input is left empty, so only the tool name
                    // and normalized content feed the fingerprint.
                    var fingerprint = ContinualObjectiveProgressPolicy.Fingerprint(
                    [
                        new ContinualProgressEvidence(
                            ToolName: toolName,
                            InputJson: string.Empty,
                            Result: NormalizeVolatileEvidenceWrappers(toolResult.Content),
                            IsError: false,
                            SideEffect: ToolSideEffect.ReadOnly.ToString())
                    ]);
                    var provablyNoNewPassageEvidence = false;
                    // A result counts as covered when every passage ID it holds was already seen
                    // in a newer result. If newer results held p1 and p2, an older result with
                    // only p1 is covered; one with p1 and p3 is not, unless its fingerprint
                    // matches.
                    if (containsReadPassageId && resultPassageIds.Count > 0)
                    {
                        provablyNoNewPassageEvidence =
                            resultPassageIds.All(retainedFileReadPassageIds.Contains);
                        retainedFileReadPassageIds.UnionWith(resultPassageIds);
                    }

                    // A fingerprint already in the set means a newer result produced the same one,
                    // which also marks this result as a duplicate.
                    if (!retainedFingerprints.Add(fingerprint))
                    {
                        provablyNoNewPassageEvidence = true;
                    }

                    const string stub =
                        "[earlier duplicate tool result omitted: identical record appears in a more recent tool result below]";
                    // Only earlier results are stubbed, and only when the stub is shorter, so
                    // freed characters are always positive here.
                    if (!isRetainedCurrentResult
                        && provablyNoNewPassageEvidence
                        && stub.Length < toolResult.Content.Length)
                    {
                        freedCharacters += toolResult.Content.Length - stub.Length;
                        updatedParts!.Add(toolResult with { Content = stub });
                        changed = true;
                        // Skipping the shared add below keeps the original part out of the rebuilt
                        // list.
                        continue;
                    }
                }

                // Parts that were not replaced are copied over in their original order.
                updatedParts?.Add(part);
            }

            // updatedParts is never null here, because changed is only set on the non-retained
            // path, which always builds the list.
            if (changed)
            {
                transcript[messageIndex] = message with { Parts = updatedParts! };
            }
        }

        return freedCharacters;
    }

    /// <summary>
    /// Finds an earlier completed call of the same read-only tool with the same
    /// normalized input whose result is still in the transcript, is not an error,
    /// is longer than the fit floor and is not a compaction stub. Any unknown or
    /// non-read-only call in between discards earlier candidates. Searches from
    /// the current turn, or the whole transcript when across-turn matching is allowed.
    /// </summary>
    internal static bool TryFindInTurnVerbatimReadResult(
        IReadOnlyList<ChatMessage> transcript,
        int currentTurnStart,
        string toolId,
        JsonObject? currentInput,
        IReadOnlyDictionary<string, ToolDescriptor> toolsById,
        IReadOnlyDictionary<string, ToolDescriptor> discoverableToolsById,
        out string priorCallId,
        bool allowAcrossTurns = false)
    {
        // priorCallId is empty whenever the method returns false.
        priorCallId = string.Empty;
        // By default only the current turn is searched; with allowAcrossTurns the whole transcript
        // is searched.
        var start = allowAcrossTurns ? 0 : Math.Clamp(currentTurnStart, 0, transcript.Count);
        // Inputs are compared as normalized strings, so two calls whose inputs normalize to the
        // same string count as the same read.
        var normalized = AgentRepeatedToolCallGuard.Normalize(currentInput);
        var priorToolUseIds = new Dictionary<string, string>(StringComparer.Ordinal);
        var resultsByCallId = new Dictionary<string, ToolResultPart>(StringComparer.Ordinal);

        for (var messageIndex = start; messageIndex < transcript.Count; messageIndex++)
        {
            foreach (var part in transcript[messageIndex].Parts)
            {
                switch (part)
                {
                    case ToolUsePart toolUse:
                        // Tool names are looked up among active tools first, then among
                        // discoverable tools.
                        var prior = ToolDispatchPolicy.Resolve(toolsById.Values, toolUse.Name)
                                    ?? ToolDispatchPolicy.Resolve(discoverableToolsById.Values, toolUse.Name);
                        // A call that resolves to no tool, or whose effective side effect for its
                        // input is not read-only, clears all candidates and results. So read(x),
                        // then write(y), then read(x) finds no match.
                        if (prior is null || prior.EffectiveSideEffect(toolUse.Input) != ToolSideEffect.ReadOnly)
                        {
                            // Forget prior read candidates so a possible mutation between
                            // two identical reads cannot be papered over.
                            priorToolUseIds.Clear();
                            resultsByCallId.Clear();
                        }
                        else if (prior.ToolId.Equals(toolId, StringComparison.OrdinalIgnoreCase)
                                 && AgentRepeatedToolCallGuard.Normalize(toolUse.Input) == normalized)
                        {
                            // Candidates match on tool ID without regard to case plus an equal
                            // normalized input; matching IDs are collected until the next clearing
                            // call.
                            priorToolUseIds[toolUse.Id] = toolUse.Id;
                        }

                        break;
                    // Results are recorded for every call, not only for candidates; a later result
                    // with the same ID replaces an earlier one.
                    case ToolResultPart { ToolUseId.Length: > 0 } toolResult:
                        resultsByCallId[toolResult.ToolUseId] = toolResult;
                        break;
                    default:
                        continue;
                }
            }
        }

        // The first candidate whose result passes every check is returned.
        foreach (var candidateId in priorToolUseIds.Values)
        {
            // A candidate counts only if its result is still present and is not an error, not at
            // or under the floor, and not an "[earlier " stub, so reusing it gives the full data.
            if (resultsByCallId.TryGetValue(candidateId, out var result)
                && !result.IsError
                && result.Content.Length > ContextFitFloorCharacters
                && !result.Content.StartsWith("[earlier ", StringComparison.OrdinalIgnoreCase))
            {
                priorCallId = candidateId;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Replaces tool results that precede the latest assistant tool-use message
    /// with a compact listing summary when one can be built and is shorter.
    /// Returns the number of characters freed.
    /// </summary>
    internal static int CompactConsumedListingResultsInPlace(
        IList<ChatMessage> transcript,
        int currentTurnStart)
    {
        // Same protection rules as the deduplicate pass: messages before currentTurnStart are
        // ignored, and the latest assistant tool-use message sets the boundary.
        var protectionStart = Math.Max(0, currentTurnStart);
        var latestAssistantTurn = -1;
        for (var messageIndex = transcript.Count - 1; messageIndex >= protectionStart; messageIndex--)
        {
            if (transcript[messageIndex].Role != ChatRole.Assistant)
            {
                continue;
            }

            if (transcript[messageIndex].Parts.Any(part => part is ToolUsePart))
            {
                latestAssistantTurn = messageIndex;
                break;
            }
        }

        // No earlier region means nothing is summarized and zero is returned.
        if (latestAssistantTurn <= protectionStart)
        {
            return 0;
        }

        var freedCharacters = 0;
        // Only tool messages strictly before the latest assistant tool-use message are summarized.
        for (var messageIndex = protectionStart; messageIndex < latestAssistantTurn; messageIndex++)
        {
            var message = transcript[messageIndex];
            if (message.Role != ChatRole.Tool)
            {
                continue;
            }

            var changed = false;
            // The parts list is copied only on the first replacement, so messages with nothing to
            // summarize are not reallocated.
            List<ChatContentPart>? updatedParts = null;
            for (var partIndex = 0; partIndex < message.Parts.Count; partIndex++)
            {
                var part = message.Parts[partIndex];
                if (part is ToolResultPart toolResult
                    && !toolResult.IsError
                    && toolResult.Content.Length > ContextFitFloorCharacters)
                {
                    // A summary is used only when one can be built and is shorter than the
                    // original; otherwise the result is kept in full.
                    var outline = TryBuildCompactListingSummary(toolResult.Content);
                    if (outline is not null && outline.Length < toolResult.Content.Length)
                    {
                        freedCharacters += toolResult.Content.Length - outline.Length;
                        // Copying the whole list and replacing by index keeps every part in its
                        // original position.
                        updatedParts ??= new List<ChatContentPart>(message.Parts);
                        updatedParts[partIndex] = toolResult with { Content = outline };
                        changed = true;
                    }
                }
            }

            if (changed)
            {
                transcript[messageIndex] = message with { Parts = updatedParts! };
            }
        }

        return freedCharacters;
    }
}
