/*
 * Hosts a troubleshooter screen that collects a machine snapshot on start and on Refresh and lists
 * it. It sends the user's question, with that snapshot and any attached images, to the
 * troubleshooter service. RefreshAsync fills _snapshot and AskAsync needs one, so asking stays
 * disabled until a snapshot has loaded. The question box is the child content of a VibeImageAttach
 * component, whose reference is captured into _attach; AskAsync reads its images and clears them
 * after a successful answer. Both service calls run through Task.Run, and _loading and _asking
 * drive the disabled states and progress text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SydeTor.Chat;
using SydeTor.Vibes.Models;
using Vibes.App.Services;

namespace Vibes.App.Components.Shared;

/// <summary>
/// The system troubleshooter host app: shows a read-only snapshot of this computer (as far as the
/// app's spec allows) and answers the user's questions about a problem from it, with optional
/// screenshots when the spec allows them.
/// </summary>
public class SystemTroubleshooterApp : ComponentBase
{
    [Parameter, EditorRequired]
    public VibeAppDefinition App { get; set; } = null!;

    [Inject] private ISystemTroubleshooterService Troubleshooter { get; set; } = null!;

    /// <summary>
    /// Last snapshot read; only a successful refresh replaces it, so the previous data still shows
    /// after a failure.
    /// </summary>
    private SystemTroubleshooterSnapshot? _snapshot;
    /// <summary>
    /// Holds the latest answer only; each successful question replaces it.
    /// </summary>
    private SystemTroubleshooterAnswer? _answer;
    private VibeImageAttach? _attach;
    private string _question = string.Empty;
    private string? _error;
    /// <summary>
    /// Starts true, so the first render, before OnInitializedAsync's refresh finishes, shows the
    /// loading text.
    /// </summary>
    private bool _loading = true;
    private bool _asking;

    /// <summary>Apps without a spec get the default one (everything allowed) titled with the app name.</summary>
    private VibeSystemTroubleshooterSpec Spec => App.SystemTroubleshooter ?? new VibeSystemTroubleshooterSpec { Title = App.Name };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "host-app host-app--troubleshooter");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "host-app__toolbar");
        builder.OpenElement(4, "div");
        builder.OpenElement(5, "h2");
        builder.AddContent(6, Spec.Title);
        builder.CloseElement();
        builder.OpenElement(7, "p");
        builder.AddAttribute(8, "class", "vibe-muted");
        builder.AddContent(9, Spec.Description);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "class", "vibe-btn");
        builder.AddAttribute(12, "disabled", _loading);
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
        builder.AddContent(14, "Refresh");
        builder.CloseElement();
        builder.CloseElement();

        if (_loading)
            builder.AddMarkupContent(15, "<div class=\"vibe-loading\">Reading this computer's diagnostics...</div>");
        else if (_snapshot is not null)
            RenderSnapshot(builder, _snapshot);

        // Question form
        builder.OpenElement(40, "form");
        builder.AddAttribute(41, "class", "vibe-datachat__form");
        builder.AddAttribute(42, "onsubmit", EventCallback.Factory.Create(this, AskAsync));
        // Default form submission is suppressed, so submitting only runs AskAsync.
        builder.AddEventPreventDefaultAttribute(43, "onsubmit", true);
        builder.OpenComponent<VibeImageAttach>(44);
        // Attaching is off while a question is in flight or when the spec disallows screenshots.
        builder.AddComponentParameter(45, "Disabled", _asking || !Spec.AllowScreenshots);
        builder.AddAttribute(46, "ChildContent", (RenderFragment)(inner =>
        {
            inner.OpenElement(47, "textarea");
            inner.AddAttribute(48, "class", "vibe-input");
            inner.AddAttribute(49, "rows", "3");
            inner.AddAttribute(50, "placeholder", "Describe the problem, e.g. my computer is slow since this morning");
            inner.AddAttribute(51, "disabled", _asking);
            inner.AddAttribute(52, "value", BindConverter.FormatValue(_question));
            // oninput updates _question on every keystroke, which keeps the Ask button's enabled
            // state current while the user types.
            inner.AddAttribute(53, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _question = value, _question));
            inner.SetUpdatesAttributeName("value");
            inner.CloseElement();
        }));
        // The captured instance is how AskAsync reaches the attached images.
        builder.AddComponentReferenceCapture(54, reference => _attach = (VibeImageAttach)reference);
        builder.CloseComponent();
        builder.OpenElement(55, "button");
        builder.AddAttribute(56, "type", "submit");
        builder.AddAttribute(57, "class", "vibe-btn vibe-btn--primary");
        builder.AddAttribute(58, "disabled", _asking || _snapshot is null || string.IsNullOrWhiteSpace(_question));
        builder.AddContent(59, _asking ? "Checking…" : "Ask");
        builder.CloseElement();
        builder.CloseElement();

        if (_error is not null)
        {
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "vibe-alert vibe-alert--error");
            builder.AddContent(62, _error);
            builder.CloseElement();
        }

        if (_answer is not null)
        {
            builder.OpenElement(63, "section");
            builder.AddAttribute(64, "class", "host-troubleshooter__answer");
            builder.OpenElement(65, "p");
            builder.AddAttribute(66, "style", "white-space:pre-wrap");
            builder.AddContent(67, _answer.Answer);
            builder.CloseElement();
            // RenderList draws nothing for an empty list, so an answer without evidence shows only
            // its text.
            RenderList(builder, 68, "Evidence", _answer.Evidence);
            // Suggested fixes show only when the app's spec allows them.
            if (Spec.AllowSuggestedFixes)
                RenderList(builder, 69, "Suggested fixes", _answer.SuggestedActions);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private static void RenderSnapshot(RenderTreeBuilder builder, SystemTroubleshooterSnapshot s)
    {
        // Numbers 16–24 sit between the loading text's 15 and the form's 40 in BuildRenderTree,
        // whose sequence space this method shares.
        builder.OpenElement(16, "section");
        builder.AddAttribute(17, "class", "host-troubleshooter__snapshot");
        builder.OpenElement(18, "p");
        builder.AddContent(19, $"{s.OSDescription} · {s.FrameworkDescription} · {s.ProcessArchitecture} · {s.ProcessorCount} processors");
        builder.CloseElement();
        RenderList(builder, 20, "Drives", s.Drives.Select(d => $"{d.Name} ({d.Type}): {Gb(d.FreeBytes)} free of {Gb(d.TotalBytes)}").ToList());
        RenderList(builder, 21, "Top processes by memory", s.TopProcesses.Select(p => $"{p.Name} ({p.ProcessId}): {Gb(p.WorkingSetBytes)}").ToList());
        RenderList(builder, 22, "Network", s.Networks.Select(n => $"{n.Name} ({n.Type}): {n.Status}").ToList());
        RenderList(builder, 23, "Recent events", s.RecentEvents.Select(e => $"{e.TimeLocal} {e.Level} {e.Provider}: {e.Message}").ToList());
        RenderList(builder, 24, "Warnings", s.Warnings);
        builder.CloseElement();
    }

    /// <summary>A titled list; nothing is shown for an empty one.</summary>
    private static void RenderList(RenderTreeBuilder builder, int sequence, string title, IReadOnlyList<string> items)
    {
        if (items.Count == 0) return;
        // The region gives each list its own sequence space, so the same inner numbers serve every
        // list and only each call's sequence argument must be distinct.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "h3");
        builder.AddContent(1, title);
        builder.CloseElement();
        builder.OpenElement(2, "ul");
        foreach (var item in items)
        {
            builder.OpenElement(3, "li");
            builder.AddContent(4, item);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Divides the bytes by 2^30 and shows at most one decimal: 1,610,612,736 bytes shows as "1.5
    /// GB" and 5,368,709,120 as "5 GB".
    /// </summary>
    private static string Gb(long bytes) => $"{bytes / 1_073_741_824d:0.#} GB";

    protected override Task OnInitializedAsync() => RefreshAsync();

    private async Task RefreshAsync()
    {
        _loading = true;
        // Clears an earlier error, so a successful refresh removes it.
        _error = null;
        try
        {
            // Collection runs on a thread-pool thread via Task.Run, which keeps the render thread
            // free while the loading text shows.
            _snapshot = await Task.Run(() => Troubleshooter.CollectSnapshotAsync(Spec));
        }
        catch (Exception ex)
        {
            // The user sees a fixed message, and the full exception goes to the log file.
            _error = "Couldn't read this computer's diagnostics.";
            MauiProgram.LogToFile($"SystemTroubleshooterApp snapshot failed: {ex}");
        }
        finally
        {
            _loading = false;
        }
    }

    private async Task AskAsync()
    {
        // Repeats the Ask button's conditions, so a submit while a question is running, or without
        // a snapshot or text, does nothing.
        if (_asking || _snapshot is null || string.IsNullOrWhiteSpace(_question)) return;
        _asking = true;
        _error = null;
        try
        {
            // With no attach component captured, no images are sent.
            var images = _attach?.Images ?? Array.Empty<ChatImageAttachment>();
            var question = new SystemTroubleshooterQuestion(_question.Trim(), _snapshot, images);
            _answer = await Task.Run(() => Troubleshooter.AnswerAsync(question));
            // Attachments are cleared only after an answer arrives, so they stay for a retry if
            // the call fails; the question text also stays.
            _attach?.Clear();
        }
        catch (Exception ex)
        {
            // Unlike a failed refresh, this shows the exception message to the user.
            _error = "Couldn't answer that: " + ex.Message;
            MauiProgram.LogToFile($"SystemTroubleshooterApp ask failed: {ex}");
        }
        finally
        {
            _asking = false;
        }
    }
}
