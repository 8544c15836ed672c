/*
 * Code-behind for a chat page that sends a trimmed question, any attached images and the chosen
 * model to the assistant chat service, showing progress text while it waits. Asking does nothing
 * until a model choice has set provider and name. The _asking flag blocks overlapping questions
 * and resets while a request runs.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using SydeTor.Chat;
using SydeTor.Vibes.Agents;
using Vibes.App.Components.Shared;

namespace Vibes.App.Components.Pages;

/// <summary>
/// In-app chat page over <see cref="IVibeAssistantChatService"/> for questions about the user's
/// apps, their data, or a problem they are seeing. Route is <c>/assistant</c>.
/// </summary>
[Route("/assistant")]
public partial class Assistant
{
    [Inject] private IVibeAssistantChatService Chat { get; set; } = null!;

    private string _question = string.Empty;
    private string? _modelProvider;
    private string? _modelName;
    private bool _modelSupportsVision = true;
    private VibeImageAttach? _attach;
    private bool _asking;
    private string? _progress;
    private string? _error;

    private void UseSuggestion(string text) => _question = text;

    private void OnModelChoiceResolved(ChatModelChoice choice)
    {
        _modelProvider = choice.Provider;
        _modelName = choice.Model;
        _modelSupportsVision = choice.SupportsVision;
        // A model without vision drops images already attached, so none are sent.
        if (!_modelSupportsVision) _attach?.Clear();
    }

    private async Task AskAsync()
    {
        if (_asking || string.IsNullOrWhiteSpace(_question)) return;
        if (_modelProvider is null || _modelName is null) return;

        _asking = true;
        _error = null;
        _progress = null;
        var question = _question.Trim();
        _question = string.Empty;
        var images = _attach?.Images;
        // Re-renders before awaiting so the busy state and the emptied box show at once.
        StateHasChanged();

        try
        {
            // The progress callback can run off the render thread, so it marshals re-rendering
            // through InvokeAsync.
            await Task.Run(
                () => Chat.AskAsync(question, images, _modelProvider, _modelName,
                    text =>
                    {
                        _progress = text;
                        InvokeAsync(StateHasChanged);
                    }));
            // Images are cleared only on success, so a failed question keeps them.
            _attach?.Clear();
        }
        catch (Exception ex)
        {
            // The user sees a fixed message; exception details go only to the log file.
            _error = "I couldn't answer that just now.";
            MauiProgram.LogToFile($"Assistant AskAsync failed: {ex}");
        }
        finally
        {
            _asking = false;
            _progress = null;
        }
    }

    private void Reset()
    {
        if (_asking) return;
        Chat.Reset();
        _error = null;
    }
}
