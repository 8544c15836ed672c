/*
 * Shows one field of one record, either as plain coerced text or as a styled span built from the
 * result of the field's display code. Each parameter pass compares the code, the value and the
 * record and values references with the last run and calls VibeDisplayRunner only when one
 * differs. A version counter lets only the newest run store its result, and rendering maps the
 * result's colour to a themed class or an inline style.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SydeTor.Vibes.Internal;
using SydeTor.Vibes.Models;

namespace Vibes.App.Components.Shared;

/// <summary>
/// Renders a field value: the computed <c>displayCode</c> when the field has one
/// (icon + text + colour + badge), otherwise a plain dispatcher-formatted string. The
/// display runs once per (field, record, value) and is cached.
/// </summary>
public class FormattedValue : ComponentBase
{
    [Parameter] public VibeField Field { get; set; } = null!;
    [Parameter] public VibeRecord Record { get; set; } = null!;

    private object? Value => Record?[Field.Name];

    private VibeDisplayResult? _result;
    private string? _lastCode;
    private object? _lastValue;
    private object? _lastRecord;
    private object? _lastValues;
    /// <summary>
    /// Bumped whenever the outcome changes; a pending run compares its captured copy against this
    /// before storing.
    /// </summary>
    private int _version;

    // Whitelisted tokens get a themed class; hex values go to style.
    private static readonly HashSet<string> Tokens = new(StringComparer.OrdinalIgnoreCase)
    { "green", "red", "amber", "blue", "gray", "grey" };

    private string ColorClass
    {
        get
        {
            var c = _result?.Color;
            if (c is null || !Tokens.Contains(c)) return string.Empty;
            // Example: "Grey" and "gray" both give "vibe-fmt--gray", and "Red" gives
            // "vibe-fmt--red"; a hex or other colour gives no class.
            return "vibe-fmt--" + (c.Equals("grey", StringComparison.OrdinalIgnoreCase)
                ? "gray" : c.ToLowerInvariant());
        }
    }

    /// <summary>
    /// A colour such as "#336699" becomes "color:#336699"; token names yield null, and Blazor then
    /// omits the style attribute.
    /// </summary>
    private string? ColorStyle => _result?.Color is { } c && c.StartsWith('#') ? "color:" + c : null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Also reached while the first display run is pending, so plain text shows until its
        // result arrives.
        if (_result is null)
        {
            builder.AddContent(0, VibeValueCoercion.ToDisplay(Field, Value));
            return;
        }

        builder.OpenElement(1, "span");
        builder.AddAttribute(2, "class", "vibe-fmt " + ColorClass);
        builder.AddAttribute(3, "style", ColorStyle);

        if (!string.IsNullOrWhiteSpace(_result.Icon))
        {
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "vibe-fmt__icon");
            builder.AddContent(6, _result.Icon);
            builder.CloseElement();
        }

        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "vibe-fmt__text");
        builder.AddContent(9, _result.Text);
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(_result.Badge))
        {
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "vibe-fmt__badge");
            builder.AddContent(12, _result.Badge);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Bumping the version here discards any run still in flight, so a late result cannot
        // overwrite the cleared state.
        if (Field is null || Record is null) { _version++; _result = null; return; }
        var v = Value;
        if (string.IsNullOrWhiteSpace(Field.DisplayCode))
        {
            _version++;
            _result = null;
            return;
        }
        // A run that yielded null is repeated on the next pass; replacing the record or its values
        // collection forces a rerun even when this value is equal.
        if (Field.DisplayCode == _lastCode && Equals(v, _lastValue) && _result is not null
            && ReferenceEquals(Record, _lastRecord) && ReferenceEquals(Record.Values, _lastValues))
            return; // grid re-render with identical input → cached.
        _lastCode = Field.DisplayCode;
        _lastValue = v;
        _lastRecord = Record;
        _lastValues = Record.Values;
        var version = ++_version;
        // Blazor may render during this await, still showing the previous result.
        var result = await VibeDisplayRunner.RenderAsync(Field, v, Record.Values);
        if (version == _version) _result = result;
    }
}
