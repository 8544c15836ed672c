/*
 * Lists records as an HTML table whose columns are the first six list-visible fields of the chosen
 * schema, plus a trailing Edit column. Clicking any row raises OnOpen with that row's record.
 * CellContent builds each cell: fields with custom display code go to FormattedValue, and the rest
 * are rendered by field type. Reference and multi-select IDs are turned into titles from RefTitles
 * when a title is supplied.
 */
using Microsoft.AspNetCore.Components;

using Microsoft.AspNetCore.Components.Rendering;

using Microsoft.AspNetCore.Components.Web;

using SydeTor.Vibes.Internal;

using SydeTor.Vibes.Models;



namespace Vibes.App.Components.Shared;



public class RecordTable : ComponentBase

{

    [Parameter] public VibeAppDefinition App { get; set; } = null!;

    [Parameter] public VibeAppSchema? Entity { get; set; }

    [Parameter] public IReadOnlyList<VibeRecord> Records { get; set; } = Array.Empty<VibeRecord>();

    [Parameter] public IReadOnlyDictionary<string, string>? RefTitles { get; set; }

    [Parameter] public EventCallback<VibeRecord> OnOpen { get; set; }


    /// <summary>
    /// A passed Entity schema takes precedence over the app's main schema.
    /// </summary>
    private VibeAppSchema Schema => Entity ?? App.Schema;


    /// <summary>
    /// The query re-runs on each enumeration, so the header and every row compute the same first
    /// six fields in schema order.
    /// </summary>
    private IEnumerable<VibeField> Columns =>

        Schema.Fields.Where(f => f.ShowInList).Take(6);


    protected override void BuildRenderTree(RenderTreeBuilder builder)

    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vibe-tablewrap");
        builder.OpenElement(2, "table");
        builder.AddAttribute(3, "class", "vibe-table");


        builder.OpenElement(4, "thead");
        builder.OpenElement(5, "tr");
        foreach (var column in Columns)

        {
            builder.OpenElement(6, "th");
            builder.AddContent(7, column.Label);
            builder.CloseElement();
        }
        builder.AddMarkupContent(8, "<th class=\"vibe-table__actions\"></th>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(9, "\r\n        ");


        builder.OpenElement(10, "tbody");
        foreach (var record in Records)

        {
            builder.OpenElement(11, "tr");
            // Each row's handler captures its own record, so a click anywhere in the row,
            // including the Edit label, opens that record.
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOpen.InvokeAsync(record)));
            foreach (var column in Columns)

            {
                builder.OpenElement(13, "td");
                builder.AddContent(14, CellContent(column, record));
                builder.CloseElement();
            }
            builder.AddMarkupContent(15, "<td class=\"vibe-table__actions\"><span class=\"vibe-table__edit\">Edit</span></td>");
            builder.CloseElement();
        }
        builder.CloseElement();


        builder.CloseElement();
        builder.CloseElement();
    }


    /// <summary>
    /// Falls back to the raw ID when no map is given, the ID is unknown, or its title is blank.
    /// </summary>
    private string RefTitle(string id) =>

        RefTitles != null && RefTitles.TryGetValue(id, out var t) && !string.IsNullOrWhiteSpace(t) ? t : id;


    /// <summary>
    /// Only absolute http, https and mailto addresses count, after trimming surrounding whitespace.
    /// </summary>
    private static bool IsWebLink(string url) =>

        Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto);


    private RenderFragment CellContent(VibeField f, VibeRecord r) => builder =>

    {
        var value = r[f.Name];

        // A DisplayCode renders the whole value through the app's own component

        // (progress bar, badge…).

        if (!string.IsNullOrWhiteSpace(f.DisplayCode))

        {
            builder.OpenComponent<FormattedValue>(0);
            builder.AddAttribute(1, "Field", f);
            builder.AddAttribute(2, "Record", r);
            builder.CloseComponent();
            return;
        }


        switch (f.Type)

        {

            // When this guard fails, e.g. for a relative or other-scheme URL, matching continues
            // and the default branch shows the value as text.
            case VibeFieldType.Url when value is string url && !string.IsNullOrWhiteSpace(url) && IsWebLink(url):
                builder.OpenElement(0, "a");
                builder.AddAttribute(1, "href", url);
                builder.AddAttribute(2, "target", "_blank");
                builder.AddAttribute(3, "class", "vibe-link");
                // A plain script attribute that stops the click bubbling up to the row, so
                // following the link does not also open the record.
                builder.AddAttribute(4, "onclick", "event.stopPropagation()");
                builder.AddContent(5, "Open ↗");
                builder.CloseElement();
                break;


            case VibeFieldType.Reference:
            case VibeFieldType.MultiSelect:
                // A value already held as a string sequence is used as is, and anything else is
                // parsed from its text. Blank entries are dropped before mapping, e.g. r1, blank,
                // r2 with titles {r1: Kitchen} gives "Kitchen, r2".
                var names = value as IEnumerable<string>
                            ?? VibeValueCoercion.ParseMultiSelect(value?.ToString() ?? "");

                var joined = string.Join(", ", names.Where(x => !string.IsNullOrWhiteSpace(x)).Select(RefTitle));
                builder.AddContent(0, joined);
                break;


            case VibeFieldType.Boolean:
                // The tick depends on the shared display text being "Yes", so any other value
                // renders an empty span.
                var yes = VibeValueCoercion.ToDisplay(f, value) == "Yes";
                builder.OpenElement(0, "span");
                builder.AddAttribute(1, "class", yes ? "vibe-bool vibe-bool--yes" : "vibe-bool");
                builder.AddContent(2, yes ? "✓" : "");
                builder.CloseElement();
                break;


            case VibeFieldType.Select:
                // Non-string or blank selections leave the cell empty.
                if (value is string sel && !string.IsNullOrWhiteSpace(sel))

                {
                    builder.OpenElement(0, "span");
                    builder.AddAttribute(1, "class", "vibe-pill");
                    builder.AddContent(2, sel);
                    builder.CloseElement();
                }
                break;


            default:
                builder.AddContent(0, VibeValueCoercion.ToDisplay(f, value));
                break;

        }
    };

}
