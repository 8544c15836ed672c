/*
 * Lets the user pick a chat model for one function type. On first render it asks the picker
 * service to resolve a default choice, then loads the candidate list. It keeps the resolved choice
 * selectable and reports it to the parent. After that, a change in the drop-down is saved through
 * the same service and reported again. Until loading finishes it shows a placeholder. If loading
 * fails, the list stays empty and a settings hint is shown instead.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SydeTor.Chat;

namespace Vibes.App.Components.Shared;

public class VibeModelPicker : ComponentBase
{
    [Inject] private IChatModelPickerService Picker { get; set; } = null!;

    [Parameter, EditorRequired] public string FunctionType { get; set; } = null!;
    [Parameter] public string SeedPrompt { get; set; } = string.Empty;
    [Parameter] public bool PreferVision { get; set; }
    [Parameter] public bool Disabled { get; set; }

    [Parameter] public EventCallback<ChatModelChoice> OnChoiceResolved { get; set; }

    private List<ChatModelCandidate> _candidates = new();
    private string _selectedKey = string.Empty;
    private bool _loading = true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vibe-modelpicker");
        // The loading pill stays up until the finally block in OnInitializedAsync clears the flag.
        if (_loading)
        {
            builder.AddMarkupContent(2,
                "<span class=\"vibe-pill vibe-modelpicker__loading\">Choosing model…</span>");
        }
        else if (_candidates.Count == 0)
        {
            builder.AddMarkupContent(3,
                "<span class=\"vibe-pill vibe-modelpicker__loading\">No usable model configured — check Settings</span>");
        }
        else
        {
            builder.OpenElement(4, "select");
            builder.AddAttribute(5, "class", "vibe-input vibe-modelpicker__select");
            // Options are matched through the composite key, so the select shows the resolved or
            // last chosen entry.
            builder.AddAttribute(6, "value", _selectedKey);
            builder.AddAttribute(7, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>(this, OnSelectedAsync));
            builder.AddAttribute(8, "disabled", Disabled);
            builder.AddAttribute(9, "title", "Model used for this chat");
            foreach (var candidate in _candidates)
            {
                builder.OpenElement(10, "option");
                builder.AddAttribute(11, "value", Key(candidate));
                builder.AddContent(12, candidate.Provider);
                builder.AddContent(13, " / ");
                builder.AddContent(14, candidate.Model);
                builder.AddContent(15, candidate.SupportsVision ? " 👁" : "");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // The choice is resolved before the list is fetched. The later steps need its provider
            // and model to build the selected key.
            var choice = await Picker.ResolveAsync(
                FunctionType, SeedPrompt, PreferVision, CancellationToken.None);
            var all = await Picker.ListCandidatesAsync(FunctionType, CancellationToken.None);
            _candidates = all.ToList();
            // Keys are built as provider then model joined by "|", so provider "A" and model "m1"
            // give "A|m1".
            _selectedKey = Key(choice.Provider, choice.Model);
            // Ensure presence even if not in candidate list.
            if (!_candidates.Any(c => Key(c) == _selectedKey))
            {
                // Inserting at index 0 puts the resolved model first, so the select still has a
                // matching option when the service did not list it.
                _candidates.Insert(0, new ChatModelCandidate(
                    choice.Provider, choice.Model, choice.SupportsVision, true));
            }
            // The parent hears about the choice only when both service calls and list setup
            // succeed. On an exception it is not called.
            await OnChoiceResolved.InvokeAsync(choice);
        }
        catch (Exception ex)
        {
            // Do not turn an expected unavailable route into noise in the log.
            if (!IsExpectedUnavailableRoute(ex))
                MauiProgram.LogToFile($"VibeModelPicker resolve failed: {ex.Message}");
        }
        finally
        {
            _loading = false;
        }
    }

    private async Task OnSelectedAsync(ChangeEventArgs e)
    {
        var key = e.Value?.ToString() ?? string.Empty;
        // A key that matches no candidate returns early, so nothing is saved and no callback
        // fires.
        var candidate = _candidates.FirstOrDefault(c => Key(c) == key);
        if (candidate == null) return;
        _selectedKey = key;
        // The service is given the new choice before the parent is notified. The parent therefore
        // sees a choice that has already been passed to the service.
        await Picker.SetChoiceAsync(
            FunctionType, candidate.Provider, candidate.Model, CancellationToken.None);
        await OnChoiceResolved.InvokeAsync(
            new ChatModelChoice(candidate.Provider, candidate.Model, candidate.SupportsVision));
    }

    private static string Key(ChatModelCandidate c) => Key(c.Provider, c.Model);
    private static string Key(string provider, string model) => $"{provider}|{model}";

    /// <summary>
    /// The check is a case-insensitive substring test on the exception message. Any of the three
    /// phrases marks the failure as expected, and only then is it kept out of the log.
    /// </summary>
    private static bool IsExpectedUnavailableRoute(Exception ex)
    {
        var message = ex.Message;
        return message.Contains(
                   "no matching Model Scout decision receipt",
                   StringComparison.OrdinalIgnoreCase)
               || message.Contains(
                   "cannot satisfy the hard requirements",
                   StringComparison.OrdinalIgnoreCase)
               || message.Contains(
                   "No proven configured fallback",
                   StringComparison.OrdinalIgnoreCase);
    }
}
