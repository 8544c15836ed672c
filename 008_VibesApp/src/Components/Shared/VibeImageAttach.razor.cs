/*
 * Renders the wrapped content, then a bar with a hidden file input inside a label and one
 * thumbnail with a remove button for each attached picture, then an error line when there is one.
 * Picked files are read into memory, base64-encoded and kept in a private list. The thumbnails are
 * drawn from that list, and Images gives the parent a copy of it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SydeTor.Chat;

namespace Vibes.App.Components.Shared;

/// <summary>
/// Wraps a prompt box (ChildContent) with a picture attacher: the user picks screenshots, mockups or
/// sketches, sees them as thumbnails and can remove each. The parent reads Images when it sends the
/// prompt and calls Clear afterwards, or when the chosen model can't see images.
/// </summary>
public class VibeImageAttach : ComponentBase
{
    /// <summary>Largest picture accepted, in bytes.</summary>
    private const long MaxImageBytes = 20 * 1024 * 1024;
    /// <summary>
    /// Caps both the number of files one pick may carry and the total kept across picks.
    /// </summary>
    private const int MaxImages = 10;

    private readonly List<ChatImageAttachment> _images = new();
    /// <summary>
    /// Message for the last failed pick; reset at the start of each pick and by Clear, and rendered
    /// below the bar while not null.
    /// </summary>
    private string? _error;

    [Parameter] public bool Disabled { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>A copy of the attached pictures, or null when none is attached.</summary>
    public IReadOnlyList<ChatImageAttachment>? Images => _images.Count == 0 ? null : _images.ToArray();

    /// <summary>
    /// The parent may call this outside the renderer's context, so the re-render is queued through
    /// InvokeAsync; the returned task is discarded.
    /// </summary>
    public void Clear()
    {
        _images.Clear();
        _error = null;
        _ = InvokeAsync(StateHasChanged);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vibe-attach");
        builder.AddContent(2, ChildContent);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "vibe-attach__bar");
        // Wrapping the hidden InputFile in a label lets a click on the label open the file dialog.
        builder.OpenElement(5, "label");
        builder.AddAttribute(6, "class", "vibe-btn vibe-attach__pick" + (Disabled ? " vibe-btn--disabled" : ""));
        builder.AddContent(7, "📎 Attach pictures");
        builder.OpenComponent<InputFile>(8);
        builder.AddComponentParameter(9, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnFilesAsync));
        builder.AddAttribute(10, "accept", "image/*");
        builder.AddAttribute(11, "multiple", true);
        builder.AddAttribute(12, "disabled", Disabled);
        builder.AddAttribute(13, "hidden", true);
        builder.CloseComponent();
        builder.CloseElement();

        foreach (var image in _images)
        {
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "vibe-attach__thumb");
            builder.AddAttribute(16, "title", image.FileName);
            builder.OpenElement(17, "img");
            // Each thumbnail is a data URL built from the stored media type and base64 text, so
            // the picture needs no separate address.
            builder.AddAttribute(18, "src", $"data:{image.MediaType};base64,{image.Base64Data}");
            builder.AddAttribute(19, "alt", image.FileName);
            builder.CloseElement();
            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "type", "button");
            builder.AddAttribute(22, "class", "vibe-attach__remove");
            builder.AddAttribute(23, "aria-label", "Remove " + image.FileName);
            builder.AddAttribute(24, "disabled", Disabled);
            // Removal is an EventCallback bound to this component, so it re-renders once the
            // picture is taken out of the list.
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _images.Remove(image)));
            builder.AddContent(26, "✕");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_error is not null)
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "vibe-field__error");
            builder.AddContent(29, _error);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private async Task OnFilesAsync(InputFileChangeEventArgs e)
    {
        _error = null;
        if (Disabled) return;
        try
        {
            // GetMultipleFiles throws when the pick holds more than MaxImages files; the catch
            // below turns that into the error message.
            foreach (var file in e.GetMultipleFiles(MaxImages))
            {
                // With 8 already attached and 5 picked, only the first 2 are added and the rest
                // are dropped without a message.
                if (_images.Count >= MaxImages) break;
                // Only pictures are attached; anything else is skipped with a note.
                if (!file.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                {
                    // Each skipped file overwrites the message, so only the last one's name is
                    // shown.
                    _error = $"{file.Name} isn't a picture.";
                    continue;
                }
                using var stream = new MemoryStream();
                // OpenReadStream throws for a file over MaxImageBytes; files added earlier in the
                // same pick stay attached.
                await file.OpenReadStream(MaxImageBytes).CopyToAsync(stream);
                _images.Add(new ChatImageAttachment(file.Name, file.ContentType, Convert.ToBase64String(stream.ToArray())));
            }
        }
        catch (Exception ex)
        {
            _error = "Couldn't attach that picture: " + ex.Message;
            MauiProgram.LogToFile($"VibeImageAttach failed: {ex.Message}");
        }
    }
}
