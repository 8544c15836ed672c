/*
 * Renders one editable form field by writing its render tree by hand, and keeps the field's value
 * as a single string that comes in through Value and goes out through ValueChanged via SetAsync.
 * OnParametersSetAsync loads the pick list for reference fields and caches it under a key, so
 * re-renders for the same app version and field don't query again. BuildRenderTree draws the
 * label, help and error around RenderInput, which picks the input by field type. Select and
 * checkbox lists both draw from Options, and TitleOf swaps reference ids for record titles when
 * drawing them. ToggleAsync rebuilds a multi-value string from the checkbox states.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Internal;
using SydeTor.Vibes.Models;

namespace Vibes.App.Components.Shared;

/// <summary>
/// One field of a record form: the label, an input that suits the field's type, its help text and
/// its validation error. The value travels as the text the input edits (see
/// VibeValueCoercion.ToInputString/FromInput); multi-value fields join their values with ", ".
/// Reference fields offer the referenced entity's records when the App is given.
/// </summary>
public class DynamicFieldInput : ComponentBase
{
    /// <summary>
    /// Queried only to fill the reference choices.
    /// </summary>
    [Inject] private IVibeService Vibes { get; set; } = null!;

    /// <summary>The app the field belongs to; needed only to offer records for reference fields.</summary>
    [Parameter] public VibeAppDefinition? App { get; set; }
    [Parameter, EditorRequired] public VibeField Field { get; set; } = null!;
    [Parameter] public string? Value { get; set; }
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public string? Error { get; set; }

    /// <summary>Id and title of each record a reference field can point at.</summary>
    private List<(string Id, string Title)> _choices = new();
    /// <summary>
    /// Key of the app version and field that the current _choices were loaded for; null until the
    /// first load is attempted.
    /// </summary>
    private string? _choicesKey;

    /// <summary>
    /// For reference fields the option values are record ids, in the order the query returned them;
    /// other field types use the options from the field definition.
    /// </summary>
    private IReadOnlyList<string> Options => Field.Type == VibeFieldType.Reference ? _choices.Select(c => c.Id).ToList() : Field.Options;

    protected override async Task OnParametersSetAsync()
    {
        // Non-reference fields, external references and a missing App keep whatever _choices
        // already holds and never query.
        if (Field.Type != VibeFieldType.Reference || App is null || Field.IsExternalReference)
            return;
        // Choices load once per app version and field.
        var key = $"{App.Id}:{App.UpdatedUtc.Ticks}:{Field.Id}";
        if (_choicesKey == key)
            return;
        // The key is stored before the query, so a load that throws is not retried until the app's
        // UpdatedUtc or the field id changes.
        _choicesKey = key;
        try
        {
            var entity = App.Entity(Field.ReferenceEntityId);
            var titleField = entity.ResolveTitleField();
            var records = await Vibes.QueryRecordsAsync(App, new VibeQuery(), entityId: Field.ReferenceEntityId);
            // Each choice's title is the text of the record's title field, falling back to the
            // record id when that text is null or empty; for example, a record with id "r7" and a
            // blank title shows as "r7".
            _choices = records.Select(r => (r.Id, r[titleField]?.ToString() is { Length: > 0 } t ? t : r.Id)).ToList();
        }
        catch (Exception ex)
        {
            // On failure the previous _choices stay in place and the field still renders.
            MauiProgram.LogToFile($"DynamicFieldInput choices for {Field.Name} failed: {ex.Message}");
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vibe-field" + (Error is null ? "" : " vibe-field--error"));
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "vibe-field__label");
        // The label's "for" and each input's id are both "f-" plus the field id, so clicking the
        // label focuses the input.
        builder.AddAttribute(4, "for", "f-" + Field.Id);
        builder.AddContent(5, string.IsNullOrWhiteSpace(Field.Label) ? Field.Name : Field.Label);
        if (Field.Required)
            builder.AddMarkupContent(6, " <span class=\"vibe-field__req\">*</span>");
        builder.CloseElement();

        // RenderInput uses sequence numbers 7–39 and 46–58, which avoid this method's 0–6 label
        // numbers and 40–45 help and error numbers; new elements need numbers outside all of
        // these.
        RenderInput(builder);

        if (!string.IsNullOrWhiteSpace(Field.Help))
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "vibe-field__help");
            builder.AddContent(42, Field.Help);
            builder.CloseElement();
        }
        if (Error is not null)
        {
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "vibe-field__error");
            builder.AddContent(45, Error);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderInput(RenderTreeBuilder builder)
    {
        switch (Field.Type)
        {
            // Computed and auto-number fields get no change handler, so this component never
            // raises ValueChanged for them.
            case VibeFieldType.Computed:
            case VibeFieldType.AutoNumber:
                // Worked out by the app on save; shown, never typed.
                builder.OpenElement(7, "input");
                builder.AddAttribute(8, "class", "vibe-input");
                builder.AddAttribute(9, "id", "f-" + Field.Id);
                builder.AddAttribute(10, "readonly", true);
                builder.AddAttribute(11, "value", Value);
                builder.AddAttribute(12, "placeholder", Field.Type == VibeFieldType.AutoNumber ? "Assigned on save" : "Calculated");
                builder.CloseElement();
                break;

            case VibeFieldType.LongText:
                builder.OpenElement(13, "textarea");
                builder.AddAttribute(14, "class", "vibe-input");
                builder.AddAttribute(15, "id", "f-" + Field.Id);
                builder.AddAttribute(16, "rows", "4");
                builder.AddAttribute(17, "placeholder", Field.Placeholder);
                builder.AddAttribute(18, "value", Value);
                builder.AddAttribute(19, "onchange", EventCallback.Factory.CreateBinder(this, SetAsync, Value ?? ""));
                // Tells the renderer that the onchange binder updates the value attribute, as
                // @bind does, so the rendered value stays in step with what the element holds.
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                break;

            case VibeFieldType.Boolean:
                builder.OpenElement(20, "input");
                builder.AddAttribute(21, "type", "checkbox");
                builder.AddAttribute(22, "id", "f-" + Field.Id);
                // The box is checked only when the stored text coerces to boolean true; any other
                // or empty value shows it unchecked.
                builder.AddAttribute(23, "checked", VibeValueCoercion.FromInput(Field, Value) is true);
                // The box writes back the literal text "true" or "false", not a bool.
                builder.AddAttribute(24, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => SetAsync(value ? "true" : "false"), false));
                builder.CloseElement();
                break;

            case VibeFieldType.Select:
            // A reference field takes this dropdown only when it is single-valued, App is given
            // and the reference is not external. A reference that fails this guard and the
            // multi-value one below falls through to the plain text input; for example, an
            // external reference is typed as text.
            case VibeFieldType.Reference when !Field.ReferenceMulti && App is not null && !Field.IsExternalReference:
                builder.OpenElement(25, "select");
                builder.AddAttribute(26, "class", "vibe-input");
                builder.AddAttribute(27, "id", "f-" + Field.Id);
                builder.AddAttribute(28, "value", Value ?? "");
                builder.AddAttribute(29, "onchange", EventCallback.Factory.CreateBinder(this, SetAsync, Value ?? ""));
                // The leading blank option lets the user clear the value to an empty string, and
                // it matches a null Value, which is rendered as "".
                builder.AddMarkupContent(30, "<option value=\"\"></option>");
                foreach (var option in Options)
                {
                    builder.OpenElement(31, "option");
                    builder.AddAttribute(32, "value", option);
                    builder.AddContent(33, TitleOf(option));
                    builder.CloseElement();
                }
                builder.CloseElement();
                break;

            case VibeFieldType.MultiSelect:
            case VibeFieldType.Reference when Field.ReferenceMulti && App is not null && !Field.IsExternalReference:
                // The selection is re-parsed from the joined text on every render, so the checkbox
                // states follow Value.
                var chosen = VibeValueCoercion.ParseMultiSelect(Value ?? "");
                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "class", "vibe-checks");
                builder.AddAttribute(36, "id", "f-" + Field.Id);
                foreach (var option in Options)
                {
                    builder.OpenElement(37, "label");
                    builder.OpenElement(38, "input");
                    builder.AddAttribute(39, "type", "checkbox");
                    builder.AddAttribute(46, "checked", chosen.Contains(option));
                    // Each checkbox's handler captures its own option, so toggling passes that
                    // option and the new checked state to ToggleAsync.
                    builder.AddAttribute(47, "onchange", EventCallback.Factory.CreateBinder(this, (bool on) => ToggleAsync(option, on), false));
                    builder.CloseElement();
                    builder.AddContent(48, " " + TitleOf(option));
                    builder.CloseElement();
                }
                builder.CloseElement();
                break;

            default:
                builder.OpenElement(49, "input");
                builder.AddAttribute(50, "class", "vibe-input");
                builder.AddAttribute(51, "id", "f-" + Field.Id);
                builder.AddAttribute(52, "type", InputType());
                // Decimal types allow any step, so fractional values pass the browser's step
                // check; Integer and Rating keep the default whole-number step.
                if (Field.Type is VibeFieldType.Number or VibeFieldType.Currency or VibeFieldType.Percent)
                    builder.AddAttribute(53, "step", "any");
                // The browser input limits ratings to 0 through 5.
                if (Field.Type == VibeFieldType.Rating)
                {
                    builder.AddAttribute(54, "min", "0");
                    builder.AddAttribute(55, "max", "5");
                }
                builder.AddAttribute(56, "placeholder", Field.Placeholder);
                builder.AddAttribute(57, "value", Value);
                builder.AddAttribute(58, "onchange", EventCallback.Factory.CreateBinder(this, SetAsync, Value ?? ""));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                break;
        }
    }

    /// <summary>
    /// Maps the field type to the HTML input type used by the default case; unlisted types fall
    /// back to plain text.
    /// </summary>
    private string InputType() => Field.Type switch
    {
        VibeFieldType.Number or VibeFieldType.Integer or VibeFieldType.Currency or VibeFieldType.Percent or VibeFieldType.Rating => "number",
        VibeFieldType.Date => "date",
        VibeFieldType.DateTime => "datetime-local",
        VibeFieldType.Url => "url",
        VibeFieldType.Email => "email",
        VibeFieldType.Phone => "tel",
        _ => "text",
    };

    /// <summary>A reference shows the record's title; an option shows itself.</summary>
    private string TitleOf(string option)
        => _choices.FirstOrDefault(c => c.Id == option).Title ?? option;

    private async Task SetAsync(string value)
    {
        // Value is updated locally before the parent is notified, so this component renders the
        // new text even if the parent doesn't pass it back.
        Value = value;
        await ValueChanged.InvokeAsync(value);
    }

    private Task ToggleAsync(string option, bool on)
    {
        // Removing before adding keeps an option from appearing twice when it was already chosen.
        var chosen = VibeValueCoercion.ParseMultiSelect(Value ?? "");
        chosen.Remove(option);
        if (on)
            chosen.Add(option);
        // The result is rebuilt in Options order, so values not among the current options are
        // dropped. For example, Options A, B, C with Value "C, A" and B turned on gives "A, B, C".
        return SetAsync(string.Join(", ", Options.Where(chosen.Contains)));
    }
}
