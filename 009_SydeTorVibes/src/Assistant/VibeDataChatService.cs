/*
 * Answers one question about one app's data with two model calls. AnswerAsync resolves the app by
 * id, then by slug, and asks the model for a JSON query plan against the app's outline. The plan
 * becomes a VibeQuery on one entity, and only filters whose field matches the schema are kept. The
 * query runs on the engine, and up to MaxRecords of the matching records go into a second prompt
 * together with the question. The ids of exactly those records are returned as citations. A plan
 * that is not valid JSON falls back to an unfiltered read of the first entity. A missing app, an
 * empty question or an unavailable model returns a text answer instead of throwing.
 */
using System.Text;
using System.Text.Json;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Builder;
using SydeTor.Vibes.Internal;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes;

/// <summary>
/// Answers a question about one app's data in two model calls routed for <see cref="FunctionType"/>: the model first plans a
/// read-only query (entity, search, filters on known fields), the query runs on the engine, and the model then answers from
/// the records it returned, which are the answer's citations.
/// </summary>
public sealed class VibeDataChatService : IVibeDataChatService
{
    public const string FunctionType = "vibe-data-chat";

    /// <summary>At most this many records go to the model.</summary>
    private const int MaxRecords = 200;

    /// <summary>
    /// JSON schema handed to VibeAssistantCalls.JsonContract; each op word in its enum is one of
    /// the cases VibeBlueprintMapper.ParseFilterOp names.
    /// </summary>
    private const string PlanSchema =
        "{\"type\":\"object\",\"properties\":{" +
        "\"entity\":{\"type\":\"string\",\"description\":\"Entity to read; leave it out for the first one\"}," +
        "\"search\":{\"type\":\"string\",\"description\":\"Text the records must contain\"}," +
        "\"filters\":{\"type\":\"array\",\"items\":{\"type\":\"object\",\"required\":[\"field\",\"op\"],\"properties\":{" +
        "\"field\":{\"type\":\"string\"}," +
        "\"op\":{\"type\":\"string\",\"enum\":[\"equals\",\"not_equals\",\"contains\",\"gt\",\"lt\",\"gte\",\"lte\",\"is_empty\",\"is_not_empty\",\"is_true\",\"is_false\"]}," +
        "\"value\":{\"type\":\"string\",\"description\":\"A value, or a date such as @today\"}}}}}}";

    private readonly IVibeService _vibes;
    private readonly ILlmRouter? _router;

    public VibeDataChatService(IVibeService vibes, ILlmRouter? router = null)
    {
        _vibes = vibes;
        _router = router;
    }

    public async Task<VibeDataChatResponse> AnswerAsync(VibeDataChatRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Tried as an id first and as a slug second, so callers may pass either.
        var app = await _vibes.GetAppAsync(request.AppId, ct).ConfigureAwait(false)
            ?? await _vibes.GetAppBySlugAsync(request.AppId, ct).ConfigureAwait(false);
        // Checked before the question and the router, so a deleted app always gets this answer.
        if (app is null) return new VibeDataChatResponse { Answer = "That app no longer exists." };
        if (string.IsNullOrWhiteSpace(request.Question)) return new VibeDataChatResponse { Answer = "Ask a question about the data first." };
        if (_router is null) return new VibeDataChatResponse { Answer = "No model is set up for data chat. Connect one in Settings." };

        try
        {
            // Gives the planning call the entity and field names that its plan has to match.
            var outline = JsonSerializer.Serialize(VibeAssistantAppBuilder.Outline(app), VibeAssistantCalls.Json);
            QueryPlan? plan;
            try
            {
                plan = await VibeAssistantCalls.AskJsonAsync<QueryPlan>(_router, FunctionType,
                    $"Plan a read-only query that finds the records which answer a question about the app below.\n{outline}\n" +
                    VibeAssistantCalls.JsonContract(PlanSchema) + "Question: " + request.Question.Trim(), null, ct).ConfigureAwait(false);
            }
            catch (JsonException)
            {
                // A plan that can't be read reads the whole entity instead.
                plan = null;
            }

            // No plan, no entity or an unknown entity all resolve through FindEntity, which falls
            // back to the app's first entity.
            var entity = VibeRecordTools.FindEntity(app, plan?.Entity);
            var query = new VibeQuery { Search = string.IsNullOrWhiteSpace(plan?.Search) ? null : plan.Search.Trim() };
            foreach (var filter in plan?.Filters ?? [])
            {
                // Null filters and filters without a field are skipped.
                if (filter?.Field is not { } name) continue;
                // Matched by field name first, then by label ignoring case; filters on neither are
                // dropped silently.
                var field = entity.Field(name) ?? entity.Fields.FirstOrDefault(f => string.Equals(f.Label, name, StringComparison.OrdinalIgnoreCase));
                if (field is not null)
                    query.Filters.Add(new VibeViewFilter { Field = field.Name, Op = VibeBlueprintMapper.ParseFilterOp(filter.Op), Value = filter.Value });
            }
            // The engine returns every match and the cut happens here: with 350 matches, the first
            // 200 in engine order are sent and cited.
            var records = (await _vibes.QueryRecordsAsync(app, query, ct, entity.EntityId).ConfigureAwait(false)).Take(MaxRecords).ToList();

            var prompt = new StringBuilder();
            prompt.AppendLine($"Answer a question about the data of the app \"{app.Name}\" only from the records below; say so when they don't hold the answer. Be brief.");
            // Listing each field as name (label) lets the model relate the JSON value keys to the
            // words in the question.
            prompt.AppendLine($"{records.Count} {entity.EntityNamePlural} (fields: {string.Join(", ", entity.Fields.Select(f => $"{f.Name} ({f.Label})"))}):");
            foreach (var record in records)
                prompt.AppendLine("- " + JsonSerializer.Serialize(new { id = record.Id, values = record.Values }, VibeAssistantCalls.Json));
            prompt.AppendLine();
            prompt.Append("Question: ").AppendLine(request.Question.Trim());
            // The token goes to the router and also to WaitAsync, so cancellation ends the wait
            // even if the router does not observe it.
            var answer = await _router.GenerateResponseAsync(FunctionType, prompt.ToString(),
                new LlmRouterOptions { SourceType = FunctionType, RequestCancellationToken = ct }).WaitAsync(ct).ConfigureAwait(false);
            // The citations are every record sent to the model, not only those the answer draws
            // on.
            return new VibeDataChatResponse { Answer = answer.Trim(), Citations = records.Select(r => r.Id).ToList() };
        }
        catch (LlmRouteSelectionBlockedException)
        {
            // Route-selection failures from either call give the same answer as having no router;
            // all other exceptions propagate.
            return new VibeDataChatResponse { Answer = "No model is set up for data chat. Connect one in Settings." };
        }
    }

    private sealed class QueryPlan
    {
        public string? Entity { get; set; }
        public string? Search { get; set; }
        public List<QueryPlanFilter> Filters { get; set; } = new();
    }

    private sealed class QueryPlanFilter
    {
        public string? Field { get; set; }
        public string? Op { get; set; }
        public string? Value { get; set; }
    }
}
