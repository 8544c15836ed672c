/*
 * Exposes a read-only tool that searches only the tools admitted to the current agent turn and
 * returns their ids, descriptions and input schemas. The handler reads the turn from the injected
 * accessor or, when none was given, from the ambient async-local one. It takes the candidate pool
 * from the turn's own resolver when present, else filters the catalog by the turn's admitted ids.
 * The pool is then ranked by the shared InMemoryCapabilityCatalog.Rank heuristic and each hit is
 * wrapped in a Match.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Agent.Abstractions;

namespace SydeTor.Agent.Catalog;

/// <summary>
/// Turn-scoped discovery over only tools admitted for this exact agent turn.
/// Discovery narrows rendering from the same authorized pool; discovered tools stay callable
/// as native schemas and still reuse the executor for dispatch, enforcement, receipts, and learning.
/// </summary>
public class CallableToolDiscovery
{
    /// <summary>Tool identifier exposed to the model.</summary>
    public const string ToolId = "catalog.search_tools";

    private readonly ICapabilityCatalog _catalog;
    private readonly Runtime.ICurrentTurnContextAccessor? _turns;

    public CallableToolDiscovery(ICapabilityCatalog catalog, Runtime.ICurrentTurnContextAccessor? turns = null)
    {
        _catalog = catalog;
        _turns = turns;
    }

    /// <summary>
    /// The descriptor is built anew on every read of this property, and its invoke lambda captures
    /// this instance's catalog and turn accessor.
    /// </summary>
    public ToolDescriptor Descriptor => ToolDescriptor.Create<Input, Output>(
        toolId: ToolId,
        ownerAgentId: "primitive",
        description: "Find tools callable in this exact turn. Returns authorized tool ids, descriptions and input schemas. Call the returned tool id directly as a native tool using its inputSchema; discovery never grants extra permissions or bypasses execution guards.",
        cost: ToolCostClass.Trivial,
        sideEffect: ToolSideEffect.ReadOnly,
        invoke: async (Input input, CancellationToken ct) =>
        {
            // A missing TopK becomes 10, and values outside 1..50 are clamped, so 0 gives 1 and
            // 200 gives 50.
            var k = Math.Clamp(input.TopK ?? 10, 1, 50);
            var turn = _turns is null ? Runtime.AsyncLocalCurrentTurnContextAccessor.Ambient : _turns.Current;
            // No turn, or tools withheld by the user, yields an empty match list rather than an
            // error.
            if (turn is null || turn.ToolsWithheldByUser is true)
                return new Output { Matches = new() };
            IReadOnlyList<ToolDescriptor> catalog;
            // A resolver supplied by the turn takes precedence over filtering the catalog by
            // admitted ids.
            if (turn.ResolveDiscoverableToolsAsync is { } resolveDiscoverableTools)
                catalog = await resolveDiscoverableTools(ct).ConfigureAwait(false);
            else
            {
                var ids = turn.AdmittedToolIds;
                // A null admitted-id set gives an empty pool, so catalog tools are returned only
                // when the turn lists them.
                catalog = ids is null
                    ? Array.Empty<ToolDescriptor>()
                    : _catalog.All().Where(tool => ids.Contains(tool.ToolId)).ToArray();
            }
            var results = InMemoryCapabilityCatalog.Rank(catalog, input.Query, k).ToArray();
            // Relevance comes from rank position, not the heuristic score: with 4 results the
            // positions get 1.0, 0.75, 0.5 and 0.25. Schemas are deep-cloned so callers cannot
            // mutate the descriptor's schema, and a missing schema becomes a bare object schema.
            var matches = results
                .Select((tool, idx) => new Match
                {
                    ToolId = tool.ToolId,
                    Description = tool.Description,
                    Relevance = results.Length == 0 ? 0 : 1.0 - (idx / (double)results.Length),
                    InputSchema = (JsonObject?)tool.InputSchema?.DeepClone() ?? new JsonObject { ["type"] = "object" },
                })
                .ToList();
            return new Output { Matches = matches };
        },
        keywords: new[] { "search", "find", "tools", "capabilities", "discover" })
    with
    {
        // The with expression copies the created descriptor and sets both the strategy-recovery
        // and tool-discovery role flags.
        EngineRoles = ToolEngineRoles.StrategyRecovery | ToolEngineRoles.ToolDiscovery
    };

    public sealed class Input
    {
        /// <summary>Natural-language description of what you want to do.</summary>
        [Description("Natural-language description of what you want to do.")]
        public required string Query { get; set; }

        /// <summary>Max number of matches to return. Default 10.</summary>
        [Description("Max number of matches to return. Default 10.")]
        public int? TopK { get; set; }
    }

    public sealed class Match
    {
        public required string ToolId { get; init; }
        public required string Description { get; init; }
        public required double Relevance { get; init; }
        public required JsonObject InputSchema { get; init; }
        /// <summary>
        /// Tells the model to call the returned tool id directly rather than through this tool.
        /// </summary>
        public string Invocation { get; init; } = "native_tool_call";
    }

    public sealed class Output
    {
        public required List<Match> Matches { get; init; }
    }
}
