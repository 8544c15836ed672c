/*
 * Narrows the tools offered for one agent turn to what the business record in focus allows.
 * FilterAsync takes the view provider and rule evaluator from the request, falling back to the
 * constructor's, and hands them to FilterAndRankAsync. That method loads the live view once and
 * sorts each tool as eligible bound, dropped, or other. Eligible bound tools come first, followed
 * by the rest in their original order. ResolveTargetObjectRef and TryReadScalarString work out
 * which record a bound call targets from its JSON input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Abstractions.Ontology;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;
using SydeTor.Agent.ToolUseEngine;

namespace SydeTor.Agent.Ontology;

/// <summary>
/// Bound-aware tool list for one turn.
///
/// When a live <c>ObjectView</c> is present and a catalog tool is the
/// <see cref="ObjectActionBinding"/> endpoint for that view's type, with allowed states
/// and rules unmet, that tool is omitted. Tools that are not bound to the view's type,
/// or bindings that are satisfied, keep the caller's relative order after the eligible
/// bound tools for that view type.
/// </summary>
public sealed class OntologyObjectToolFilter : IAgentTurnToolFilter
{
    private IObjectViewProvider? _viewProvider;
    private IObjectRuleEvaluator? _ruleEvaluator;

    /// <param name="viewProvider">
    /// Optional fallback for <see cref="IAgentTurnToolFilter.FilterAsync"/>. Used only when
    /// the request does not supply <see cref="AgentTurnRequest.ObjectViewProvider"/> and only when
    /// <see cref="AgentTurnRequest.ActiveObjectRef"/> is set.
    /// </param>
    public OntologyObjectToolFilter(IObjectViewProvider? viewProvider = null, IObjectRuleEvaluator? ruleEvaluator = null)
    {
        _viewProvider = viewProvider;
        _ruleEvaluator = ruleEvaluator;
    }

    /// <inheritdoc />
    public async ValueTask<IReadOnlyList<ToolDescriptor>> FilterAsync(
        AgentTurnRequest request,
        AgentProfileSnapshot profile,
        IReadOnlyList<ToolDescriptor> tools,
        CancellationToken ct = default)
    {
        // If no provider is found here, the tools come back unchanged. A missing evaluator only
        // skips the rule check.
        var viewProvider = request.ObjectViewProvider ?? _viewProvider;
        var ruleEvaluator = request.ObjectRuleEvaluator ?? _ruleEvaluator;

        return await FilterAndRankAsync(tools, request.ActiveObjectRef, viewProvider, ruleEvaluator, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Core implementation: gates bound state changes by allowed states and a pure rule
    /// evaluation. Both signals must hold for a match.
    /// </summary>
    public static async Task<IReadOnlyList<ToolDescriptor>> FilterAndRankAsync(
        IReadOnlyList<ToolDescriptor> tools,
        ObjectRef? activeObjectRef,
        IObjectViewProvider? viewProvider,
        IObjectRuleEvaluator? ruleEvaluator,
        CancellationToken ct = default)
    {
        // With no tools, no active object or no way to load it, there is nothing to gate, so the
        // caller's own list instance is returned.
        if (tools.Count == 0 || activeObjectRef is null || viewProvider is null)
        {
            return tools;
        }

        var liveView = await viewProvider.GetObjectViewAsync(activeObjectRef, ct).ConfigureAwait(false);
        if (liveView is null)
        {
            return tools;
        }

        var boundMatching = new List<ToolDescriptor>();
        var others = new List<ToolDescriptor>();

        foreach (var tool in tools)
        {
            var binding = tool.ActionBinding;
            // Type ids compare ordinally, so a binding whose type differs only in case counts as
            // unbound and the tool stays among the others.
            if (binding is null || !string.Equals(binding.TargetTypeId, liveView.Ref.TypeId, StringComparison.Ordinal))
            {
                others.Add(tool);
                continue;
            }

            if (!IsStateAllowed(binding, liveView.State))
            {
                continue; // Bound, but the object's current state does not permit this action.
            }

            if (ruleEvaluator is not null)
            {
                // Rules run with no call input (a null JsonObject), because the tool is only being
                // offered here, not invoked.
                var ruleContext = new ObjectRuleContext(liveView, tool.ToolId, binding, null);
                var result = await ruleEvaluator.EvaluateAsync(ruleContext, ct).ConfigureAwait(false);
                // Only a denied result drops the tool. Any other result keeps it.
                if (result.IsDenied)
                {
                    continue; // Bound constraints declarative rules are not met.
                }
            }

            boundMatching.Add(tool);
        }

        // With no eligible bound tool, only the non-bound list is returned. It is empty if every
        // tool was bound and dropped.
        if (boundMatching.Count == 0)
        {
            return others;
        }

        // Example: A (bound, eligible), B (unbound), C (bound, state not allowed) and D (bound,
        // eligible) yield A, D, B.
        boundMatching.AddRange(others);
        return boundMatching;
    }

    /// <summary>
    /// State is allowed if the binding declares no allowed states, or when the live state
    /// matches. </summary>
    public static bool IsStateAllowed(ObjectActionBinding binding, string? liveState)
    {
        var allowed = binding.AllowedStates;
        // A missing or empty list means the binding sets no state limit.
        if (allowed is null || allowed.Count == 0)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(liveState))
        {
            return false;
        }

        // Matching ignores case, so a live state "open" passes an allowed "Open".
        return allowed.Contains(liveState, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves the target object a binding applies to:
    /// <see cref="ObjectActionBinding.TargetIdParameter"/> over scalar
    /// <see cref="JsonObject"/> parameters, falling back to the caller's
    /// <see cref="ObjectRef"/> only when its type matches the binding.
    /// </summary>
    public static ObjectRef? ResolveTargetObjectRef(
        ObjectActionBinding binding,
        JsonObject? input,
        ObjectRef? activeObjectRef)
    {
        // An id in the call input wins over the active object, even when it names another record
        // of the same type.
        if (!string.IsNullOrWhiteSpace(binding.TargetIdParameter)
            && TryReadScalarString(input, binding.TargetIdParameter!, out var fromInput)
            && !string.IsNullOrWhiteSpace(fromInput))
        {
            // The scope comes from the active object even when its type differs from the
            // binding's. It is inferred only when there is no active object.
            var scope = activeObjectRef?.Scope ?? InferScope(binding.TargetTypeId);
            return new ObjectRef(
                Scope: scope,
                TypeId: binding.TargetTypeId,
                RecordId: fromInput!);
        }

        // Without an id in the input, the focused record is used only when its type matches
        // exactly.
        if (activeObjectRef is not null
            && string.Equals(activeObjectRef.TypeId, binding.TargetTypeId, StringComparison.Ordinal))
        {
            return activeObjectRef;
        }

        return null;
    }

    /// <summary>Invariant string for scalar <c>string</c>, <see cref="long"/> or JSON number.</summary>
    public static bool TryReadScalarString(JsonObject? input, string propertyName, out string? value)
    {
        value = null;
        if (input is null || string.IsNullOrWhiteSpace(propertyName))
        {
            return false;
        }

        // Keys match ignoring case, and the first matching key decides the result even if a later
        // one would parse.
        foreach (var kv in input)
        {
            if (!string.Equals(kv.Key, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (kv.Value is null)
            {
                return false;
            }

            if (kv.Value is JsonValue jv)
            {
                if (jv.TryGetValue<string>(out var s))
                {
                    value = s;
                    return !string.IsNullOrWhiteSpace(value);
                }

                // Whole numbers are tried as long before decimal, so 42 gives "42". A fractional
                // value such as 4.5 falls through to decimal, and all forms use invariant culture.
                if (jv.TryGetValue<long>(out var lng))
                {
                    value = lng.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    return true;
                }

                if (jv.TryGetValue<Guid>(out var g))
                {
                    value = g.ToString("D", System.Globalization.CultureInfo.InvariantCulture);
                    return true;
                }

                if (jv.TryGetValue<decimal>(out var dec))
                {
                    value = dec.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    return true;
                }
            }

            // Arrays, objects and other value kinds give false.
            return false;
        }

        return false;
    }

    private static string InferScope(string typeId)
    {
        // Takes the text before the first dot, so "crm.Deal" gives "crm". An id with no dot, or
        // one starting with a dot, gives "default".
        var slash = typeId.IndexOf('.');
        return slash > 0 ? typeId[..slash] : "default";
    }
}
