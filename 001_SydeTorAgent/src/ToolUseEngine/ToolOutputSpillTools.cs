/*
 * Builds one read-only tool that lets the model look at tool outputs too large for the prompt,
 * scoped to whichever conversation is current when the tool runs. CreateInspectTool wraps a
 * handler closure around the spill store and a conversation-ID accessor. The handler normalizes
 * the mode, checks required fields, applies defaults, and calls the store's List, Slice or Search.
 * Expected failures, such as bad input or a missing output, come back as an InspectOutput with Ok
 * false and an Error rather than as exceptions.
 */
namespace SydeTor.Agent.ToolUseEngine;

using SydeTor.Agent.Catalog;
using System.ComponentModel;
using System.Text.RegularExpressions;

/// <summary>
/// Out-of-band inspection tools for model-output spill references. These live
/// outside the normal tool registry so they remain available even when a
/// narrow <c>agentPool</c> hides optional tools from the model-facing contract.
/// </summary>
public static class ToolOutputSpillTools {
    /// <summary>
    /// Fixed identifiers for the descriptor: the tool ID the model calls and the ID of the agent
    /// that owns it.
    /// </summary>
    public const string InspectToolId = "context.inspect_output";
    public const string OwnerAgentId = "agent.context";

    /// <summary>
    /// Both dependencies are captured by the handler closure, so a null is rejected here at
    /// creation rather than on the first call. The accessor is invoked on every call, not once, so
    /// one descriptor follows whichever conversation is active.
    /// </summary>
    public static ToolDescriptor CreateInspectTool(
        IToolOutputSpillStore store,
        Func<string?> conversationIdAccessor) {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(conversationIdAccessor);

        return ToolDescriptor.Create<InspectInput, InspectOutput>(
            InspectToolId,
            OwnerAgentId,
            "Inspect an oversized tool output that was spilled outside the active prompt. " +
            "Use mode='slice' with outputId, startLine, and lineCount to read a line range; " +
            "mode='search' with outputId and pattern to find matching lines; or mode='list' " +
            "to list spilled outputs in this conversation.",
            ToolCostClass.Cheap,
            ToolSideEffect.ReadOnly,
            (input, ct) => {
                // Cancellation is checked once, up front. The store calls below are synchronous
                // and do not receive the token, so a call that has started runs to completion.
                ct.ThrowIfCancellationRequested();
                var conversationId = conversationIdAccessor();
                // Without a conversation ID nothing can be scoped, so every mode fails here. The
                // Mode echoed back is the caller's raw value, defaulting to slice, not the
                // normalized one.
                if (string.IsNullOrWhiteSpace(conversationId)) {
                    return Task.FromResult(new InspectOutput(
                        Ok: false,
                        Mode: input.Mode ?? "slice",
                        Error: "No active conversation context is available."));
                }

                // A blank or missing mode means slice; otherwise trimming and lowercasing make '
                // Search ' match 'search'.
                var mode = string.IsNullOrWhiteSpace(input.Mode)
                    ? "slice"
                    : input.Mode.Trim().ToLowerInvariant();

                switch (mode) {
                    case "list": {
                            // List needs no other input; any OutputId or Pattern that is supplied
                            // is ignored.
                            var list = store.List(conversationId);
                            return Task.FromResult(new InspectOutput(
                                Ok: true,
                                Mode: mode,
                                Outputs: list));
                        }

                    case "slice": {
                            if (string.IsNullOrWhiteSpace(input.OutputId)) {
                                return Task.FromResult(new InspectOutput(
                                    Ok: false,
                                    Mode: mode,
                                    Error: "outputId is required for mode='slice'."));
                            }
                            var slice = store.Slice(
                                conversationId,
                                input.OutputId.Trim(),
                                input.StartLine ?? 1,
                                input.LineCount ?? 120,
                                input.MaxChars ?? 10000);
                            // A null slice means the ID is unknown for this conversation, so an ID
                            // spilled under another conversation is also reported as not found
                            // here.
                            if (slice is null) {
                                return Task.FromResult(new InspectOutput(
                                    Ok: false,
                                    Mode: mode,
                                    Error: $"Spilled output '{input.OutputId}' was not found in this conversation."));
                            }

                            return Task.FromResult(new InspectOutput(Ok: true, Mode: mode, Slice: slice));
                        }

                    case "search": {
                            if (string.IsNullOrWhiteSpace(input.OutputId)) {
                                return Task.FromResult(new InspectOutput(
                                    Ok: false,
                                    Mode: mode,
                                    Error: "outputId is required for mode='search'."));
                            }
                            if (string.IsNullOrWhiteSpace(input.Pattern)) {
                                return Task.FromResult(new InspectOutput(
                                    Ok: false,
                                    Mode: mode,
                                    Error: "pattern is required for mode='search'."));
                            }
                            // The defaults are a plain substring search with up to 50 matches and
                            // one context line. A malformed regex surfacing as ArgumentException,
                            // or a runaway one surfacing as RegexMatchTimeoutException, becomes an
                            // error result the model can react to. Any other exception propagates.
                            try {
                                var search = store.Search(
                                    conversationId,
                                    input.OutputId.Trim(),
                                    input.Pattern!,
                                    input.Regex ?? false,
                                    input.MaxMatches ?? 50,
                                    input.ContextLines ?? 1);
                                if (search is null) {
                                    return Task.FromResult(new InspectOutput(
                                        Ok: false,
                                        Mode: mode,
                                        Error: $"Spilled output '{input.OutputId}' was not found in this conversation."));
                                }

                                return Task.FromResult(new InspectOutput(Ok: true, Mode: mode, Search: search));
                            } catch (ArgumentException ex) {
                                return Task.FromResult(new InspectOutput(
                                    Ok: false,
                                    Mode: mode,
                                    Error: $"Invalid search pattern: {ex.Message}"));
                            } catch (RegexMatchTimeoutException) {
                                return Task.FromResult(new InspectOutput(
                                    Ok: false,
                                    Mode: mode,
                                    Error: "Search pattern timed out; try a simpler pattern or plain substring search."));
                            }
                        }

                    // An unknown mode is reported back in its normalized form, together with the
                    // list of supported modes.
                    default:
                        return Task.FromResult(new InspectOutput(
                            Ok: false,
                            Mode: mode,
                            Error: "Unsupported mode. Use 'slice', 'search', or 'list'."));
                }
            },
            keywords: ["spill", "output", "slice", "search", "logs", "context", "inspect"]);
    }

    /// <summary>
    /// Every field is nullable, so an omitted value can be told apart from zero or false and the
    /// handler's default applies.
    /// </summary>
    public sealed class InspectInput {
        [Description("Inspection mode: 'slice' (read line range, default), 'search' (find matching lines), or 'list' (list spilled outputs for this conversation).")]
        public string? Mode { get; set; }

        [Description("The spilled output ID (e.g. out_abc123...), required for 'slice' and 'search'.")]
        public string? OutputId { get; set; }

        [Description("1-based starting line number for mode='slice'. Default 1.")]
        public int? StartLine { get; set; }

        [Description("Number of lines to return for mode='slice'. Default 120; range 1-500.")]
        public int? LineCount { get; set; }

        [Description("Text or regular expression to match for mode='search'.")]
        public string? Pattern { get; set; }

        [Description("Treat Pattern as a regular expression in mode='search'. Default false.")]
        public bool? Regex { get; set; }

        [Description("Number of surrounding context lines for mode='search'. Default 1; range 0-5.")]
        public int? ContextLines { get; set; }

        [Description("Maximum matches to return for mode='search'. Default 50; range 1-200.")]
        public int? MaxMatches { get; set; }

        [Description("Maximum characters returned in content. Default 10000; range 256-10000.")]
        public int? MaxChars { get; set; }
    }

    /// <summary>
    /// On success, only the payload that matches the mode is set: Outputs for list, Slice for
    /// slice, Search for search. On failure, Error is set and all payloads stay null.
    /// </summary>
    public sealed record InspectOutput(
        bool Ok,
        string Mode,
        string? Error = null,
        ToolOutputSliceResult? Slice = null,
        ToolOutputSearchResult? Search = null,
        IReadOnlyList<ToolOutputSpillRecord>? Outputs = null);
}
