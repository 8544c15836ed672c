/*
 * Groups the given records into board columns and renders each column as a list of cards.
 * GroupField picks the field to group by, Columns decides the column names and which records fall
 * in each, and Display turns a field value into card text, using RefTitles for references. A
 * card's heading is its title field, followed by up to three other list fields that have a value.
 * Clicking a card passes its record to OnOpen.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SydeTor.Vibes.Internal;
using SydeTor.Vibes.Models;

namespace Vibes.App.Components.Shared;

/// <summary>
/// Board view: one column per value of the grouping field (its workflow states or options, in
/// order, then any other values found, then records with no value), one card per record. Clicking
/// a card opens its record.
/// </summary>
public class RecordBoard : ComponentBase
{
    [Parameter] public VibeAppDefinition App { get; set; } = null!;
    [Parameter] public VibeAppSchema? Entity { get; set; }
    [Parameter] public IReadOnlyList<VibeRecord> Records { get; set; } = Array.Empty<VibeRecord>();
    [Parameter] public IReadOnlyDictionary<string, string>? RefTitles { get; set; }
    [Parameter] public string? GroupByField { get; set; }
    [Parameter] public EventCallback<VibeRecord> OnOpen { get; set; }

    /// <summary>
    /// Entity selects the schema when it is given; otherwise the app's main schema is used.
    /// </summary>
    private VibeAppSchema Schema => Entity ?? App.Schema;

    /// <summary>The view's grouping field, else the first select field.</summary>
    private VibeField? GroupField =>
        (GroupByField is { Length: > 0 } name ? Schema.Field(name) : null)
        ?? Schema.Fields.FirstOrDefault(f => f.Type == VibeFieldType.Select);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var group = GroupField;
        var titleField = Schema.ResolveTitleField();
        // Cards show at most three list fields and leave out the title and grouping fields, which
        // already appear as the heading and the column.
        var cardFields = Schema.Fields.Where(f => f.ShowInList && f.Name != titleField && f != group).Take(3).ToList();

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vibe-board");
        foreach (var (column, records) in Columns(group))
        {
            builder.OpenElement(2, "section");
            builder.AddAttribute(3, "class", "vibe-board__col");
            builder.OpenElement(4, "header");
            builder.AddAttribute(5, "class", "vibe-board__head");
            // The column with the empty key is headed "No " plus the group label in lower case, or
            // "No value" when there is no grouping field.
            builder.AddContent(6, column.Length == 0 ? "No " + (group?.Label ?? "value").ToLowerInvariant() : column);
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "vibe-pill");
            builder.AddContent(9, records.Count);
            builder.CloseElement();
            builder.CloseElement();
            foreach (var record in records)
            {
                builder.OpenElement(10, "article");
                builder.AddAttribute(11, "class", "vibe-board__card");
                builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOpen.InvokeAsync(record)));
                builder.OpenElement(13, "strong");
                builder.AddContent(14, Display(Schema.Field(titleField), record));
                builder.CloseElement();
                foreach (var field in cardFields)
                {
                    var text = Display(field, record);
                    if (text.Length == 0) continue;
                    builder.OpenElement(15, "div");
                    builder.AddAttribute(16, "class", "vibe-muted");
                    builder.AddContent(17, field.Label + ": " + text);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private List<(string Column, List<VibeRecord> Records)> Columns(VibeField? group)
    {
        // A record's key is its grouping value as text, compared exactly; with no grouping field
        // every key is empty, so all records share one column.
        string Key(VibeRecord r) => group is null ? "" : r[group.Name]?.ToString() ?? "";
        // Workflow states or options come first, in their defined order, so columns with no
        // records still show with a count of 0.
        var names = group?.IsWorkflow == true ? group.Workflow!.States.Select(s => s.Name).ToList() : group?.Options.ToList() ?? new List<string>();
        // Values outside that list are appended in the order records first show them, so every
        // record lands in a column.
        foreach (var found in Records.Select(Key))
            if (found.Length > 0 && !names.Contains(found))
                names.Add(found);
        if (Records.Any(r => Key(r).Length == 0))
            names.Add("");
        // Example: options Open and Closed, with records valued Open, Blocked and nothing, give
        // the columns Open (1), Closed (0), Blocked (1) and the empty column (1).
        return names.Select(n => (n, Records.Where(r => Key(r) == n).ToList())).ToList();
    }

    /// <summary>References show the referenced record's title.</summary>
    private string Display(VibeField? field, VibeRecord record)
    {
        // A null field, such as a title field the schema can't find, shows the record id instead.
        if (field is null) return record.Id;
        var value = record[field.Name];
        // Reference values are looked up by id in RefTitles; a miss falls back to the normal
        // display text.
        if (field.Type == VibeFieldType.Reference && value?.ToString() is { } id && RefTitles?.TryGetValue(id, out var title) == true)
            return title;
        return VibeValueCoercion.ToDisplay(field, value);
    }
}
