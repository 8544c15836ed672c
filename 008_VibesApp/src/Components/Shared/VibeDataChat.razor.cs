/*
 * Adds a collapsible question-and-answer panel to an app page. The toggle flips _open, and while
 * the panel is open it lists the earlier exchanges held in _messages, a thinking row while _asking
 * is set, and an input bound to _question. AskAsync sends the app id and the trimmed question to
 * IVibeDataChatService, appends the answer and its citations to _messages, and puts any failure in
 * _error. The record count and entity name only shape the input's placeholder text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Models;

namespace Vibes.App.Components.Shared;

/// <summary>
/// "Ask about this data" on an app page: questions about the app's records go to the data chat
/// service, which answers from the app's own data and names what it rests on. The page hands in
/// what it shows (entity, view, search, records, report); the prompt box names the shown records.
/// </summary>
public class VibeDataChat : ComponentBase
{
    [Inject] private IVibeDataChatService DataChat { get; set; } = null!;

    [Parameter, EditorRequired] public VibeAppDefinition App { get; set; } = null!;
    [Parameter, EditorRequired] public VibeAppSchema Entity { get; set; } = null!;
    [Parameter] public VibeView? ActiveView { get; set; }
    [Parameter] public string Search { get; set; } = string.Empty;
    [Parameter] public IReadOnlyList<VibeRecord> Records { get; set; } = Array.Empty<VibeRecord>();
    [Parameter] public IReadOnlyDictionary<string, string> RefTitles { get; set; } = new Dictionary<string, string>();
    [Parameter] public VibeReportResult? Report { get; set; }

    /// <summary>
    /// Exchanges for the life of this component, oldest first; hiding the panel keeps them.
    /// </summary>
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
        // The event callback re-renders the component after the flip, so the toggle needs no
        // handler method.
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
            // Shown after the earlier exchanges while the request runs, because the new exchange
            // is added only when the answer arrives.
            if (_asking)
                builder.AddMarkupContent(16, "<div class=\"vibe-datachat__message vibe-datachat__message--agent\"><span class=\"vibe-spinner\"></span> Thinking…</div>");
            builder.CloseElement();

            builder.OpenElement(17, "form");
            builder.AddAttribute(18, "class", "vibe-datachat__form");
            builder.AddAttribute(19, "onsubmit", EventCallback.Factory.Create(this, AskAsync));
            // Stops the browser from submitting the form, so submitting only runs AskAsync.
            builder.AddEventPreventDefaultAttribute(20, "onsubmit", true);
            builder.OpenElement(21, "input");
            builder.AddAttribute(22, "class", "vibe-input");
            builder.AddAttribute(23, "placeholder", $"Ask about these {Records.Count} {Entity.EntityNamePlural.ToLowerInvariant()}…");
            builder.AddAttribute(24, "disabled", _asking);
            builder.AddAttribute(25, "value", BindConverter.FormatValue(_question));
            builder.AddAttribute(26, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _question = value, _question));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(27, "button");
            builder.AddAttribute(28, "type", "submit");
            builder.AddAttribute(29, "class", "vibe-btn vibe-btn--primary");
            // The button stays disabled for blank input and while a question is running.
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
        // Ignores a second submit while a question runs, and ignores blank questions.
        if (_asking || string.IsNullOrWhiteSpace(_question)) return;
        _asking = true;
        _error = null;
        var question = _question.Trim();
        // The box is emptied before the request, so it shows blank while waiting; a question that
        // fails is not put back.
        _question = string.Empty;
        try
        {
            // The request carries only the app id and the question, and the call runs on the
            // thread pool via Task.Run.
            var response = await Task.Run(() => DataChat.AnswerAsync(new VibeDataChatRequest { AppId = App.Id, Question = question }));
            // Citations go after a blank line, joined by semicolons; for example, citations A and
            // B append "Based on: A; B".
            var answer = response.Citations.Count == 0
                ? response.Answer.Trim()
                : response.Answer.Trim() + "\n\nBased on: " + string.Join("; ", response.Citations);
            _messages.Add((question, answer));
        }
        catch (Exception ex)
        {
            // Only the message reaches the user and the log, and the failed exchange is not added
            // to _messages.
            _error = "Couldn't answer that: " + ex.Message;
            MauiProgram.LogToFile($"VibeDataChat ask failed: {ex.Message}");
        }
        finally
        {
            _asking = false;
        }
    }
}
