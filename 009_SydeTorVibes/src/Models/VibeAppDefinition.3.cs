/*
 * Nested mutable records describe an entity: its fields, views, optional tabbed form layout,
 * visibility rules, uniqueness sets and automations. Form tabs work out their own column widths
 * from their field list. Automation rules decide whether they are script-driven from their action
 * kinds. Lists start empty, so a new schema, or one read from JSON without those properties, can
 * be walked without null checks.
 */
using System.Text.Json.Serialization;

namespace SydeTor.Vibes.Models;

public enum VibeAppType
{
    Lite,
    Pro,
    Enterprise
}

public sealed record VibeAppSchema
{
    public string EntityId { get; set; } = default!;
    /// <summary>
    /// This is never read from or written to JSON, so every deserialized schema keeps the
    /// initializer's value of true.
    /// </summary>
    [JsonIgnore]
    public bool IsPrimary { get; set; } = true;
    public string EntityName { get; set; } = default!;
    public string EntityNamePlural { get; set; } = default!;
    public List<VibeField> Fields { get; set; } = [];
    public List<VibeView> Views { get; set; } = [];
    public VibeFormLayout? FormLayout { get; set; }
    public List<VibeRecordRule> RecordRules { get; set; } = [];
    public List<List<string>> CompositeUniqueSets { get; set; } = [];
    public List<VibeAutomationRule> Automations { get; set; } = [];
    public string? TitleField { get; set; }
}

/// <summary>Tabbed form layout — each tab shows a group of fields side by side.</summary>
public sealed record VibeFormLayout
{
    public List<VibeFormTab> Tabs { get; set; } = [];
}

/// <summary>A tab in the form layout.
/// Widths should sum to ≤12. E.g. [6,6] = two columns, [4,8] = narrow+wide.</summary>
public sealed record VibeFormTab
{
    public string Label { get; set; } = default!;
    public IReadOnlyList<string> Fields { get; set; } = [];
    public IReadOnlyList<string>? Widths { get; set; }

    /// <summary>Bootstrap column widths for each field. Splits evenly if Widths does not match Fields.</summary>
    public IReadOnlyList<int> GetWidths()
    {
        // With no fields the result is empty, which also keeps the division below from dividing by
        // zero.
        if (Fields.Count == 0) return [];
        if (Widths?.Count == Fields.Count)
        {
            // Widths are used only when their count matches Fields. Any entry that is not an
            // integer becomes 12, so ["6","x"] gives [6,12], and the total is not checked.
            var parsed = Widths.Select(w => int.TryParse(w, out var n) ? n : 12).ToArray();
            return parsed;
        }
        // Even split where leftover columns go one each to the leading fields. Five fields give a
        // base of 2, a remainder of 2 and [3,3,2,2,2]. Above 12 fields the base is 0, so only the
        // first 12 fields get a width of 1.
        var base12 = 12 / Fields.Count;
        var remainder = 12 - base12 * Fields.Count;
        var result = new int[Fields.Count];
        for (var i = 0; i < Fields.Count; i++)
            result[i] = base12 + (i < remainder ? 1 : 0);
        return result;
    }
}

/// <summary>Conditional form visibility rule — show or hide fields based on another field's value.</summary>
public sealed record VibeRecordRule
{
    public string Field { get; set; } = default!;
    public string Operator { get; set; } = "Equals";
    public string? Value { get; set; }
    public string Action { get; set; } = "ShowFields";
    public List<string> Fields { get; set; } = [];
    public string? Message { get; set; }
}
public sealed record VibeField
{
    public string LogicalName { get; set; } = default!;
    public string DisplayName { get; set; } = default!;
    public string Type { get; set; } = "text"; // text, number, select, bool, date, datetime, multitext, email, url, phone, secret, money, textarea, relation, file, picture
    public string? LookupEntity { get; set; }
    public string? LookupField { get; set; }
    public string? OptionSetType { get; set; }
    public string? DefaultValue { get; set; }
    public bool IsRequired { get; set; }
}

public sealed record VibeAutomationRule
{
    public string Trigger { get; set; } = default!;
    public string Actor { get; set; } = "Operator";
    public List<VibeAutomationActionKind> Actions { get; set; } = [];
    [Obsolete("Dev-time only; ignored at runtime.")]
    public string? Action { get; set; }
    public string? Message { get; set; }
    public string? Field { get; set; }
    public string? Script { get; set; }
    public string? Rule { get; set; }

    /// <summary>
    /// This is true whenever Script is among the action kinds, whether or not the Script text is
    /// set.
    /// </summary>
    public bool IsScriptSource => Actions.Contains(VibeAutomationActionKind.Script);
}

public sealed record VibeAutomationAction
{
    public VibeAutomationActionKind Kind { get; set; }
    public string? Message { get; set; }
    public string? Field { get; set; }
    public string? Value { get; set; }
}

/// <summary>
/// Kinds are stored by their numeric position, so new kinds go at the end; reordering them would
/// change the meaning of saved definitions.
/// </summary>
public enum VibeAutomationActionKind
{
    VcregardChanged,
    RecordLocked,
    SetField,
    Script
}
