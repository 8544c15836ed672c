using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Vibes.Models;

namespace Vibes.App.Components.Shared;

/// <summary>
/// "Ask about this data" on an app page: answers questions about the records the page shows (the
/// active entity, view, search and report), using the model chosen for the "vibe-data-chat"
/// function. Only the shown data is sent, and the answer must come from it.
/// </summary>
public class VibeDataChat : ComponentBase
{
    public const string FunctionType = "vibe-data-chat";

    /// <summary>At most this many records go to the model.</summary>
    private const int MaxRecords = 200;

    [Inject] private ILlmRouter Router { get; set; } = null!;

    [Parameter, EditorRequired] public VibeAppDefinition App { get; set; } = null!;
    [Parameter, EditorRequired] public VibeAppSchema Entity { get; set; } = null!;
    [Parameter] public VibeView? ActiveView { get; set; }
    [Parameter] public string Search { get; set; } = string.Empty;
    [Parameter] public IReadOnlyList<VibeRecord> Records { get; set; } = Array.Empty<VibeRecord>();
    [Parameter] public IReadOnlyDictionary<string, string> RefTitles { get; set; } = new Dictionary<string, string>();
    [Parameter] public VibeReportResult? Report { get; set; }

    private readonly List<(string Question, string Answer)> _messages = new();
    private string _question = string.Empty;
    private string? _error;
    private bool _open;
    private bool _asking;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "vibe-datachat");
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "class", "vibe-btn vibe-datachat__toggle");
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = !_open));
        builder.AddContent(6, _open ? "Hide data chat" : "💬 Ask about this data");
        builder.CloseElement();

        if (_open)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "vibe-datachat__messages");
            foreach (var (question, answer) in _messages)
            {
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "vibe-datachat__message vibe-datachat__message--user");
                builder.AddContent(11, question);
                builder.CloseElement();
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "vibe-datachat__message vibe-datachat__message--agent");
                builder.AddAttribute(14, "style", "white-space:pre-wrap");
                builder.AddContent(15, answer);
                builder.CloseElement();
            }
            if (_asking)
                builder.AddMarkupContent(16, "<div class=\"vibe-datachat__message vibe-datachat__message--agent\"><span class=\"vibe-spinner\"></span> Thinking…</div>");
            builder.CloseElement();

            builder.OpenElement(17, "form");
            builder.AddAttribute(18, "class", "vibe-datachat__form");
            builder.AddAttribute(19, "onsubmit", EventCallback.Factory.Create(this, AskAsync));
            builder.AddEventPreventDefaultAttribute(20, "onsubmit", true);
            builder.OpenElement(21, "input");
            builder.AddAttribute(22, "class", "vibe-input");
            builder.AddAttribute(23, "placeholder", $"Ask about these {Entity.EntityNamePlural.ToLowerInvariant()}…");
            builder.AddAttribute(24, "disabled", _asking);
            builder.AddAttribute(25, "value", BindConverter.FormatValue(_question));
            builder.AddAttribute(26, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _question = value, _question));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(27, "button");
            builder.AddAttribute(28, "type", "submit");
            builder.AddAttribute(29, "class", "vibe-btn vibe-btn--primary");
            builder.AddAttribute(30, "disabled", _asking || string.IsNullOrWhiteSpace(_question));
            builder.AddContent(31, "Ask");
            builder.CloseElement();
            builder.CloseElement();

            if (_error is not null)
            {
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "vibe-field__error");
                builder.AddContent(34, _error);
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }

    private async Task AskAsync()
    {
        if (_asking || string.IsNullOrWhiteSpace(_question)) return;
        _asking = true;
        _error = null;
        var question = _question.Trim();
        _question = string.Empty;
        try
        {
            var prompt = BuildPrompt(question);
            var answer = await Task.Run(() => Router.GenerateResponseAsync(FunctionType, prompt));
            _messages.Add((question, answer.Trim()));
        }
        catch (Exception ex)
        {
            _error = "Couldn't answer that: " + ex.Message;
            MauiProgram.LogToFile($"VibeDataChat ask failed: {ex.Message}");
        }
        finally
        {
            _asking = false;
        }
    }

    /// <summary>The question with the shown data: fields, view, search, report and the records as JSON-like lines.</summary>
    private string BuildPrompt(string question)
    {
        var text = new StringBuilder();
        text.AppendLine($"You answer questions about the data of the app \"{App.Name}\". Answer only from the data below; say so when it doesn't hold the answer. Be brief.");
        text.AppendLine($"Records are {Entity.EntityNamePlural}. Fields: {string.Join(", ", Entity.Fields.Select(f => $"{f.Name} ({f.Label})"))}.");
        if (ActiveView is not null)
            text.AppendLine($"Shown view: {ActiveView.Name}.");
        if (!string.IsNullOrWhiteSpace(Search))
            text.AppendLine($"Search filter: {Search}.");
        if (Report is { Rows.Count: > 0 })
        {
            text.AppendLine($"Report ({Report.Aggregate} of {Report.ValueLabel} by {Report.GroupByLabel}):");
            foreach (var row in Report.Rows)
                text.AppendLine($"- {row.GroupLabel}: count {row.Count}, value {row.AggregateValue}");
        }
        text.AppendLine($"{Records.Count} records{(Records.Count > MaxRecords ? $", the first {MaxRecords} shown" : "")}:");
        foreach (var record in Records.Take(MaxRecords))
        {
            var values = record.Values.Select(v => $"{v.Key}: {Display(v.Value)}");
            text.AppendLine("- " + string.Join("; ", values));
        }
        text.AppendLine();
        text.AppendLine("Question: " + question);
        return text.ToString();
    }

    /// <summary>References show the referenced record's title instead of its id.</summary>
    private string Display(object? value)
        => value?.ToString() is { } s && RefTitles.TryGetValue(s, out var title) ? title : value?.ToString() ?? "";
}
