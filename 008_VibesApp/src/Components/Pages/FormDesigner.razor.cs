using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SydeTor.Vibes.Abstractions;
using SydeTor.Vibes.Builder;
using SydeTor.Vibes.Internal;
using SydeTor.Vibes.Models;
using Vibes.App;
using Vibes.App.Services;

namespace Vibes.App.Components.Pages;

/// <summary>
/// Visual, rearrangeable form designer for an app's entities. Drag fields to reorder, set a field's
/// <see cref="VibeFormItem.Width"/>, add/remove fields and author rules, automations and approval
/// gates. Also accepts a single conversational command (typed or spoken) via
/// <see cref="IVibeFormCommandInterpreter"/>, grounded in the schema.
/// </summary>
[Route("/app/{Slug}/design")]
public partial class FormDesigner : ComponentBase, IDisposable
{
    [Parameter] public string Slug { get; set; } = string.Empty;

    [Inject] private IVibeFormCommandInterpreter Interpreter { get; set; } = default!;
    [Inject] private IVibeService Vibes { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private VibesUiState UiState { get; set; } = default!;

    private VibeAppDefinition? _app;
    private VibeAppSchema? _schema;
    private string _activeEntityId = string.Empty;
    private bool _saving;
    // Drag-to-reorder state
    private string? _dragId;

    // Command bar state
    private bool _loading = true;
    private bool _interpreting;
    private string _command = string.Empty;
    private string? _commandMsg;
    private bool _listening;
    private DotNetObjectReference<FormDesigner>? _selfRef;

    // Add/edit a dropdown's options
    private VibeField? _editingOptionsField;
    private List<string> _optionDrafts = [];
    private string? _optionError;

    // Field type choices offered in each row's type picker.
    private readonly (string Value, string Label)[] _types =
    [
        ("Text", "Text"), ("LongText", "Long text"), ("Number", "Number"), ("Integer", "Whole number"),
        ("Currency", "Money"), ("Date", "Date"), ("DateTime", "Date & time"), ("Boolean", "Yes / No"),
        ("Select", "Choice"), ("MultiSelect", "Multiple choice"), ("Email", "Email"), ("Phone", "Phone"),
        ("Url", "Link"), ("Rating", "Rating"), ("AutoNumber", "Auto number (TKT-0001)")
    ];
    // Conditional business rules of the entity — cross-field checks and field combinations
    // that must be unique — authored as clicks; no chat or coding needed.
    private string _cmpFieldA = string.Empty, _cmpOp = "gte", _cmpFieldB = string.Empty;
    private string _reqField = string.Empty, _reqWhenField = string.Empty, _reqWhenOp = "equals", _reqWhenValue = string.Empty;
    private readonly HashSet<string> _uniquePick = new(StringComparer.OrdinalIgnoreCase);
    private string? _ruleError;

    // Add an automation — reminders, escalations, and alerts fired on the entity's own data.
    private string _autoTrigger = "daily";
    private string _autoWhenField = string.Empty, _autoWhenOp = "equals", _autoWhenValue = string.Empty;
    private string _autoActionKind = "notify", _autoActionField = string.Empty, _autoActionValue = string.Empty;
    private string _autoMessage = string.Empty;
    private string? _autoError;

    // Add an approval gate on a lifecycle (workflow) field.
    private string _gateField = string.Empty, _gateFrom = string.Empty, _gateTo = string.Empty;
    private string _gateWhenField = string.Empty, _gateWhenOp = "gt", _gateWhenValue = string.Empty;
    private string _gateRequireField = string.Empty;
    private string? _gateError;

    /// <summary>Deletes a record-level business rule.</summary>
    private void RemoveRule(VibeRecordRule rule)
    {
        _schema!.RecordRules.Remove(rule);
        _ruleError = null;
    }

    /// <summary>Deletes a unique-combination constraint the same way.</summary>
    private void RemoveUniqueSet(List<string> set)
    {
        _schema!.CompositeUniqueSets.Remove(set);
        _ruleError = null;
    }

    /// <summary>Only fields that are stored on the entity can take part in a rule.</summary>
    private List<VibeField> StoredFields => _schema!.Fields.Where(f => f.IsStored).ToList();

    /// <summary>A comparison must relate like with like — dates with dates, numbers with
    /// numbers — because the predicate compares the field's own value kind.</summary>
    private static string CompareCategory(VibeField f) => f.Type switch
    {
        VibeFieldType.Date or VibeFieldType.DateTime => "date",
        VibeFieldType.Number or VibeFieldType.Integer or VibeFieldType.Currency or VibeFieldType.Rating => "number",
        _ => "text"
    };

    private string DescribeSet(IEnumerable<string> set)
        => string.Join(" + ", set.Select(n => _schema?.Field(n)?.Label ?? n));

    private void AddCompareRule()
    {
        _ruleError = null;
        var a = string.IsNullOrEmpty(_cmpFieldA) ? null : _schema!.Field(_cmpFieldA);
        var b = string.IsNullOrEmpty(_cmpFieldB) ? null : _schema!.Field(_cmpFieldB);
        if (a is null || b is null) { _ruleError = "Pick both fields to compare."; return; }
        if (string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase))
        { _ruleError = "Pick two different fields to compare."; return; }
        // Date, number and text are the only categories; Currency and Rating compare as numbers,
        // and every other type (including Boolean and Select) falls into text.
        if (CompareCategory(a) != CompareCategory(b))
        { _ruleError = $"{a.Label} and {b.Label} can't be compared — pick two dates or two numbers."; return; }
        var op = VibeBlueprintMapper.ParseFilterOp(_cmpOp);
        // Equality operators are allowed on text; only ordering operators need dates or numbers.
        // This runs after the category check, so both sides already share one category.
        if (op is VibeFilterOp.GreaterThan or VibeFilterOp.LessThan or VibeFilterOp.GreaterThanOrEqual or VibeFilterOp.LessThanOrEqual
            && CompareCategory(a) == "text")
        { _ruleError = "Before/after comparisons need two dates or two numbers — use “must equal” / “must differ from” for text."; return; }
        // Duplicate check is direction-sensitive: "A ≥ B" and "B ≤ A" are stored as different
        // rules because only Field, OtherField and Op are compared.
        if (_schema!.RecordRules.Any(r => r.Kind == VibeRecordRuleKind.Compare
                && string.Equals(r.Field, a.Name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(r.OtherField ?? string.Empty, b.Name, StringComparison.OrdinalIgnoreCase) && r.Op == op))
        { _ruleError = "That rule already exists."; return; }
        _schema.RecordRules.Add(new VibeRecordRule { Kind = VibeRecordRuleKind.Compare, Field = a.Name, Op = op, OtherField = b.Name });
        _cmpFieldA = _cmpFieldB = string.Empty;
    }

    private void AddRequireWhenRule()
    {
        _ruleError = null;
        var field = string.IsNullOrEmpty(_reqField) ? null : _schema!.Field(_reqField);
        var when = string.IsNullOrEmpty(_reqWhenField) ? null : _schema!.Field(_reqWhenField);
        if (field is null || when is null) { _ruleError = "Pick the required field and the condition field."; return; }
        if (string.Equals(field.Name, when.Name, StringComparison.OrdinalIgnoreCase))
        { _ruleError = "A field can't be required based on itself — pick two different fields."; return; }
        var op = VibeBlueprintMapper.ParseFilterOp(_reqWhenOp);
        // Only equals/not_equals carry a value; every other operator is stored with WhenValue =
        // null even if the user typed something earlier.
        var needsValue = _reqWhenOp is "equals" or "not_equals";
        var value = _reqWhenValue.Trim();
        if (needsValue && value.Length == 0) { _ruleError = "Pick or type the value the condition matches."; return; }
        // A rule without a value (is_empty, is_true, …) is matched with an empty WhenValue, which
        // is how it is stored once null is normalised, so two "required when X is empty" rules
        // count as duplicates.
        if (_schema!.RecordRules.Any(r => r.Kind == VibeRecordRuleKind.RequireWhen
                && string.Equals(r.Field, field.Name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(r.WhenField ?? string.Empty, when.Name, StringComparison.OrdinalIgnoreCase)
                && r.WhenOp == op && string.Equals(r.WhenValue ?? string.Empty, needsValue ? value : string.Empty, StringComparison.OrdinalIgnoreCase)))
        { _ruleError = "That rule already exists."; return; }
        _schema.RecordRules.Add(new VibeRecordRule
        {
            Kind = VibeRecordRuleKind.RequireWhen, Field = field.Name, WhenField = when.Name,
            WhenOp = op, WhenValue = needsValue ? value : null
        });
        _reqWhenField = _reqField = string.Empty;
        _reqWhenValue = string.Empty;
    }

    private bool AutoOpNeedsValue => _autoWhenOp is "equals" or "not_equals" or "lt" or "gt" or "lte" or "gte" or "contains";

    private void RemoveAutomation(VibeAutomationRule rule)
    {
        _schema!.Automations.Remove(rule);
        _autoError = null;
    }

    /// <summary>Authors an automation as data — a trigger, optional simple condition and an
    /// action.</summary>
    private void AddAutomation()
    {
        _autoError = null;
        var when = string.IsNullOrEmpty(_autoWhenField) ? null : _schema!.Field(_autoWhenField);
        var trigger = _autoTrigger == "on_change" ? VibeAutomationTrigger.OnChange : VibeAutomationTrigger.Daily;

        // Safety rails: a daily rule with no condition evaluates against every record, so the
        // designer requires one.
        if (trigger == VibeAutomationTrigger.Daily && when is null)
        { _autoError = "A daily automation needs a condition — pick the field to check (otherwise it would fire on every record forever)."; return; }

        var op = VibeBlueprintMapper.ParseFilterOp(_autoWhenOp);
        var value = _autoWhenValue.Trim();
        // A condition field with a value-taking operator and a blank value is rejected; with no
        // condition field at all the value is ignored.
        if (when is not null && AutoOpNeedsValue && value.Length == 0)
        { _autoError = "Pick or type the value the condition matches — dates can use @today, @today-3d, @today+30d."; return; }

        var conditions = new List<VibeViewFilter>();
        if (when is not null)
            conditions.Add(new VibeViewFilter { Field = when.Name, Op = op, Value = AutoOpNeedsValue ? value : null });

        VibeAutomationAction action;
        if (_autoActionKind == "set_field")
        {
            var target = string.IsNullOrEmpty(_autoActionField) ? null : _schema!.Field(_autoActionField);
            if (target is null) { _autoError = "Pick the field the automation should set."; return; }
            // Workflow fields are stored, so an automation can set a status; auto-number values
            // are assigned by the server and can't be targeted.
            if (!target.IsStored || target.IsAutoNumber)
            { _autoError = $"{target.Label} can't be set by an automation — pick a stored, non-automatic field."; return; }
            action = new VibeAutomationAction
            {
                Kind = VibeAutomationActionKind.SetField, Field = target.Name,
                Value = string.IsNullOrWhiteSpace(_autoActionValue) ? null : _autoActionValue.Trim()
            };
        }
        else
        {
            action = new VibeAutomationAction
            {
                Kind = VibeAutomationActionKind.Notify,
                Message = string.IsNullOrWhiteSpace(_autoMessage) ? null : _autoMessage.Trim()
            };
        }

        // No duplicates: same trigger, same conditions (in the same order) and the same action shape.
        if (_schema!.Automations.Any(a => a.Trigger == trigger && a.Conditions.Count == conditions.Count &&
                a.Conditions.Zip(conditions).All(p => string.Equals(p.First.Field, p.Second.Field, StringComparison.OrdinalIgnoreCase)
                    && p.First.Op == p.Second.Op && string.Equals(p.First.Value ?? "", p.Second.Value ?? "", StringComparison.OrdinalIgnoreCase)) &&
                a.Actions.Count == 1 && a.Actions[0].Kind == action.Kind
                && string.Equals(a.Actions[0].Field ?? "", action.Field ?? "", StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.Actions[0].Value ?? "", action.Value ?? "", StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.Actions[0].Message ?? "", action.Message ?? "", StringComparison.Ordinal)))
        { _autoError = "That automation already exists."; return; }

        _schema.Automations.Add(new VibeAutomationRule
        {
            Name = action.Kind == VibeAutomationActionKind.Notify ? "Reminder" : "Automation",
            Trigger = trigger, Conditions = conditions, Actions = { action }
        });
        // Trigger, condition field, operator, action kind and action field are kept after adding
        // so similar automations can be built quickly; only the free-text values are cleared.
        _autoWhenValue = string.Empty;
        _autoMessage = string.Empty;
        _autoActionValue = string.Empty;
    }

    // --- Approval gates: conditions a status move must satisfy.

    /// <summary>Workflow fields are stored, so any of them can carry a gate.</summary>
    private List<VibeField> WorkflowFields => _schema!.Fields.Where(f => f.IsWorkflow).ToList();

    private VibeField? GateWorkflowField
    {
        get
        {
            var fields = WorkflowFields;
            if (fields.Count == 0) return null;
            // Falls back to the first workflow field when _gateField is empty or names a field
            // that no longer exists, so the state pickers always follow a real lifecycle.
            return fields.FirstOrDefault(f => string.Equals(f.Name, _gateField, StringComparison.OrdinalIgnoreCase))
                ?? fields[0];
        }
    }

    private List<string> GateStates
        => GateWorkflowField?.Workflow!.States.Select(s => s.Name).ToList() ?? [];

    /// <summary>Fields a gate can compare on — any stored field except the lifecycle itself.</summary>
    private List<VibeField> GateConditionFields
        => _schema!.Fields.Where(f => f.IsStored
               && !string.Equals(f.Name, GateWorkflowField?.Name, StringComparison.OrdinalIgnoreCase)).ToList();

    private bool GateOpNeedsValue => _gateWhenOp is "gt" or "lt" or "gte" or "lte" or "equals" or "not_equals";

    private List<string>? GateWhenOptions =>
        _gateWhenOp is "equals" or "not_equals" && !string.IsNullOrEmpty(_gateWhenField)
            ? _schema?.Field(_gateWhenField)?.Options : null;

    private void ChangeGateField(string? name)
    {
        _gateField = name ?? string.Empty;
        _gateFrom = _gateTo = string.Empty;
        _gateError = null;
    }

    private void RemoveGate(VibeField workflowField, VibeWorkflowGuard guard)
    {
        workflowField.Workflow!.Guards.Remove(guard);
        _gateError = null;
    }

    /// <summary>Authors a clickable approval gate — the lifecycle's own guards enforce it on
    /// every move.</summary>
    private void AddGate()
    {
        _gateError = null;
        var workflow = GateWorkflowField;
        if (workflow is null) return;
        if (string.IsNullOrEmpty(_gateTo))
        { _gateError = "Pick the state the gate protects (the “to” state)."; return; }
        // An empty From means "any state"; only an explicit From equal to To is rejected.
        if (!string.IsNullOrEmpty(_gateFrom) && string.Equals(_gateFrom, _gateTo, StringComparison.OrdinalIgnoreCase))
        { _gateError = "A gate needs a real move — pick two different states (or “any state”)."; return; }
        var hasWhen = !string.IsNullOrEmpty(_gateWhenField);
        var hasRequire = !string.IsNullOrEmpty(_gateRequireField);
        if (!hasWhen && !hasRequire)
        { _gateError = "Pick a condition (“when”), a required field, or both — a gate with neither would just block the move (remove the transition instead)."; return; }
        var value = _gateWhenValue.Trim();
        if (hasWhen && GateOpNeedsValue && value.Length == 0)
        { _gateError = "Pick or type the value the condition compares against."; return; }

        // Empty From is stored as null, which the duplicate check below treats the same as an
        // empty string.
        var guard = new VibeWorkflowGuard { From = string.IsNullOrEmpty(_gateFrom) ? null : _gateFrom, To = _gateTo };
        if (hasWhen)
            guard.When.Add(new VibeWorkflowGuardCondition
            {
                Field = _gateWhenField,
                Op = VibeBlueprintMapper.ParseFilterOp(_gateWhenOp),
                Value = GateOpNeedsValue ? value : null
            });
        if (hasRequire)
            guard.RequireFields.Add(_gateRequireField);

        if (workflow.Workflow!.Guards.Any(e =>
                string.Equals(e.From ?? "", guard.From ?? "", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(e.To, guard.To, StringComparison.OrdinalIgnoreCase) &&
                e.When.Count == guard.When.Count &&
                e.When.Zip(guard.When).All(p => string.Equals(p.First.Field, p.Second.Field, StringComparison.OrdinalIgnoreCase)
                    && p.First.Op == p.Second.Op && string.Equals(p.First.Value ?? "", p.Second.Value ?? "", StringComparison.OrdinalIgnoreCase)) &&
                e.RequireFields.OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .SequenceEqual(guard.RequireFields.OrderBy(n => n, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase)))
        { _gateError = "That gate already exists."; return; }

        workflow.Workflow.Guards.Add(guard);
        // Clears every gate input except the operator and the chosen workflow field.
        _gateTo = _gateFrom = _gateWhenField = _gateRequireField = string.Empty;
        _gateWhenValue = string.Empty;
    }

    /// <summary>Checkbox toggle → accumulate the selection (no per-render mutation while rendering).</summary>
    private void ToggleUniquePick(string fieldName, bool picked)
    {
        if (picked) _uniquePick.Add(fieldName); else _uniquePick.Remove(fieldName);
        _ruleError = null;
    }

    /// <summary>Marks the picked fields to be unique together (e.g. a repeat is one where
    /// Text + Assignment + Start Time already exist).</summary>
    private void AddUniqueSet()
    {
        _ruleError = null;
        // Filters the pick through StoredFields, so names left in _uniquePick for fields no longer
        // stored drop out, and the set keeps schema field order rather than click order.
        var set = StoredFields.Where(f => _uniquePick.Contains(f.Name)).Select(f => f.Name).ToList();
        if (set.Count < 2)
        { _ruleError = "Pick at least two fields whose combination must be unique. (For a single field, use its “uniq” checkbox above.)"; return; }
        // Sets are keyed by their sorted names joined with newlines, so {A,B} and {B,A} are the
        // same combination; e.g. ["Start","Text"] gives "Start\nText".
        var key = string.Join("\n", set.OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
        if (_schema!.CompositeUniqueSets.Any(s => string.Equals(string.Join("\n", s.OrderBy(n => n, StringComparer.OrdinalIgnoreCase)), key, StringComparison.OrdinalIgnoreCase)))
        { _ruleError = "That combination is already marked unique."; return; }
        _schema.CompositeUniqueSets.Add(set);
        _uniquePick.Clear();
    }

    /// <summary>Activates an entity so every card, preview and the form editor below operate
    /// on its own field list and layout – the per-entity tab switch of a multi-entity app.</summary>
    private void SelectEntity(string? entityId, bool updateMessage = true)
    {
        if (_app is null) return;
        var id = string.IsNullOrWhiteSpace(entityId) ? string.Empty : entityId;
        // An empty id is passed through unchanged; _app.Entity resolves it, and the active id is
        // taken from the returned schema instead of the request.
        _schema = _app.Entity(id);
        _activeEntityId = _schema.EntityId;
        // Ids must exist before Reconcile, because the layout items are keyed by FieldId.
        VibeSchemaReconciler.EnsureIds(_schema);
        _schema.FormLayout = VibeFormLayout.Reconcile(_schema.FormLayout, _schema);
        _dragId = null;
        CloseOptions();
        // Drop any half-authored or now-invalid rule references from the previous entity.
        _ruleError = null;
        // Rule, unique and gate inputs name fields of the previous entity and are cleared;
        // automation inputs are not reset here.
        _cmpFieldA = _cmpFieldB = _reqField = _reqWhenField = string.Empty;
        _reqWhenValue = string.Empty;
        _uniquePick.Clear();
        _gateError = null;
        _gateField = _gateFrom = _gateTo = _gateWhenField = _gateRequireField = string.Empty;
        _gateWhenValue = string.Empty;
        if (updateMessage) _commandMsg = null;
    }

    /// <summary>Reads one query-string parameter from the current URL ("/app/slug/design?entity=…").</summary>
    private string? ReadQuery(string key)
    {
        var query = Nav.ToAbsoluteUri(Nav.Uri).Query.TrimStart('?');
        // A minimal query parser: pairs without '=' are skipped, and the first matching key wins
        // when a key repeats.
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            if (parts.Length == 2 && string.Equals(Uri.UnescapeDataString(parts[0]), key, StringComparison.OrdinalIgnoreCase))
                return Uri.UnescapeDataString(parts[1]);
        }
        return null;
    }

    /// <summary>Opens the options editor for a dropdown field.</summary>
    private void OpenOptions(VibeField field)
    {
        _editingOptionsField = field;
        // An empty list opens with one blank row so there is always an input to type into.
        _optionDrafts = field.Options.Count > 0 ? [.. field.Options] : [string.Empty];
        _optionError = null;
    }

    /// <summary>Closes the editor, discarding unsaved drafts.</summary>
    private void CloseOptions()
    {
        _editingOptionsField = null;
        _optionDrafts = [];
        _optionError = null;
    }

    /// <summary>Edits one draft — only the local list changes; the field itself is updated
    /// once, on save, as a single model change.</summary>
    private void SetOptionDraft(int index, string? value)
    {
        if (index < 0 || index >= _optionDrafts.Count) return;
        _optionDrafts[index] = value ?? string.Empty;
        _optionError = null;
    }

    private void AddOption()
    {
        _optionDrafts.Add(string.Empty);
        _optionError = null;
    }

    /// <summary>Removes a row from the local list only — Apply commits.</summary>
    private void RemoveOption(int index)
    {
        if (index < 0 || index >= _optionDrafts.Count) return;
        _optionDrafts.RemoveAt(index);
        // Removing the last row leaves one blank row, keeping the dialog editable; an all-blank
        // list is still refused by ApplyOptions.
        if (_optionDrafts.Count == 0) _optionDrafts.Add(string.Empty);
        _optionError = null;
    }

    private void MoveOption(int index, int delta)
    {
        var to = index + delta;
        if (index < 0 || index >= _optionDrafts.Count || to < 0 || to >= _optionDrafts.Count) return;
        (_optionDrafts[index], _optionDrafts[to]) = (_optionDrafts[to], _optionDrafts[index]);
    }

    /// <summary>OK: commit the drafts (once) then close.</summary>
    private void ApplyOptions()
    {
        if (_editingOptionsField is null) return;
        // Normalize decides what counts as empty or duplicate; if nothing survives it, the field
        // keeps its old options and the dialog stays open.
        var cleaned = VibeDropdownOptions.Normalize(_optionDrafts);
        if (cleaned.Count == 0)
        {
            _optionError = "Add at least one option.";
            return;
        }
        VibeDropdownOptions.Apply(_editingOptionsField, cleaned);
        CloseOptions();
    }

    private List<VibeFormItem> Items => _schema!.FormLayout.Items;

    /// <summary>"Back to the app" URL — keeps the active entity so a multi-entity designer
    /// returns to the same tab instead of silently switching to the first entity.</summary>
    private string AppUrl
    {
        get
        {
            if (_app is null) return "/";
            return string.IsNullOrWhiteSpace(_activeEntityId)
                ? $"/app/{_app.Slug}"
                : $"/app/{_app.Slug}?entity={Uri.EscapeDataString(_activeEntityId)}";
        }
    }

    protected override async Task OnInitializedAsync()
    {
        _selfRef = DotNetObjectReference.Create(this);
        try
        {
            _app = await Vibes.GetAppBySlugAsync(Slug);
            // Entity choice comes from "?entity=" so returning from the app lands on the same tab;
            // an unknown or missing value is resolved by _app.Entity.
            if (_app is not null) SelectEntity(ReadQuery("entity"), updateMessage: false);
        }
        catch (Exception ex) { MauiProgram.LogToFile($"FormDesigner load failed: {ex.Message}"); }
        finally { _loading = false; }
    }

    // --- drag to reorder -----------------------------------------------------------------

    private void OnDrop(string targetId)
    {
        if (_dragId is null || _dragId == targetId) return;
        var items = Items;
        var moved = items.FirstOrDefault(i => i.FieldId == _dragId);
        if (moved is null) return;
        // The dragged item is removed before the target index is looked up, so indices are of the
        // shortened list and dropping on a later row places the item just before that row.
        items.Remove(moved);
        var targetIndex = items.FindIndex(i => i.FieldId == targetId);
        // If the target vanished from the layout, the item goes to the end instead of being lost.
        items.Insert(targetIndex < 0 ? items.Count : targetIndex, moved);
        _dragId = null;
    }

    private void ToggleWidth(VibeFormItem item)
        => item.Width = item.Width == VibeFieldWidth.Half ? VibeFieldWidth.Full : VibeFieldWidth.Half;

    /// <summary>Name of the entity a reference field points to.</summary>
    private string RefTargetName(VibeField field) => _app?.Entity(field.ReferenceEntityId).EntityName ?? "record";

    private void ChangeOnDelete(VibeField field, string? value)
    {
        if (Enum.TryParse<VibeDeletePolicy>(value, out var v)) field.OnDelete = v;
    }

    private void ChangeType(VibeField field, string? value)
    {
        if (!Enum.TryParse<VibeFieldType>(value, out var t)) return;
        field.Type = t;
        // Dropdowns always carry at least one option.
        if (t is VibeFieldType.Select or VibeFieldType.MultiSelect) VibeDropdownOptions.EnsureDefaults(field);
        else
        {
            field.Options.Clear();
            // Leaving a dropdown retires its lifecycle.
            field.Workflow = null;
        }
        if (t == VibeFieldType.AutoNumber)
        {
            // A prefix the user already set is kept; a blank one is derived from the label.
            if (string.IsNullOrWhiteSpace(field.AutoNumberPrefix))
                field.AutoNumberPrefix = VibeAutoNumber.DerivePrefix(field.Label);
            field.AutoNumberPadding = VibeAutoNumber.NormalizePadding(field.AutoNumberPadding);
            // The server owns the value: nothing for the user to type, nothing to default or validate as stored data.
            field.Required = false;
            field.DefaultValue = null;
            field.Min = field.Max = null;
            field.Pattern = field.PatternMessage = null;
        }
    }

    private static void ChangeAutoNumberPadding(VibeField field, string? value)
    {
        if (int.TryParse(value, out var n)) field.AutoNumberPadding = VibeAutoNumber.NormalizePadding(n);
    }

    private void AddField()
    {
        _schema!.Fields.Add(new VibeField { Label = "New field", Type = VibeFieldType.Text });
        // Identities key the layout; normalize before reconciling so no two live fields ever
        // share a technical name.
        VibeIdentifiers.NormalizeFieldNames(_schema.Fields);
        _schema.FormLayout = VibeFormLayout.Reconcile(_schema.FormLayout, _schema);
    }

    private void RemoveField(VibeField field)
    {
        // The last remaining field can't be removed; the title field has no delete button in the
        // markup.
        if (_schema!.Fields.Count <= 1) return;
        _schema.Fields.Remove(field);
        _schema.FormLayout = VibeFormLayout.Reconcile(_schema.FormLayout, _schema);

        // Drop any business rule / unique-combination that references the removed field, so
        // saving can never orphan a rule (which would then be unauthorable from the UI).
        _schema.RecordRules.RemoveAll(r =>
            string.Equals(r.Field, field.Name, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(r.OtherField ?? string.Empty, field.Name, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(r.WhenField ?? string.Empty, field.Name, StringComparison.OrdinalIgnoreCase));
        // Members of the removed field are stripped from each set first, then sets left with fewer
        // than two fields are dropped as no longer combinations.
        foreach (var set in _schema.CompositeUniqueSets)
            set.RemoveAll(n => string.Equals(n, field.Name, StringComparison.OrdinalIgnoreCase));
        _schema.CompositeUniqueSets.RemoveAll(s => s.Count < 2);
        _uniquePick.Remove(field.Name);

        // …and the same for approval gates: conditions/requirements that referenced the
        // removed field, and gates left with nothing to enforce.
        foreach (var wf in _schema.Fields.Where(f => f.IsWorkflow))
        {
            foreach (var guard in wf.Workflow!.Guards)
            {
                guard.When.RemoveAll(c => string.Equals(c.Field, field.Name, StringComparison.OrdinalIgnoreCase));
                guard.Require.RemoveAll(c => string.Equals(c.Field, field.Name, StringComparison.OrdinalIgnoreCase));
                guard.RequireFields.RemoveAll(n => string.Equals(n, field.Name, StringComparison.OrdinalIgnoreCase));
            }
            // Guards are dropped only once every list of conditions and requirements is empty,
            // leaving behind the plain blocking gate the designer refuses to create.
            wf.Workflow.Guards.RemoveAll(g => g.When.Count == 0 && g.Require.Count == 0 && g.RequireFields.Count == 0);
        }

        // And for automations: conditions that referenced the removed field, and actions that
        // set it. A trigger no longer narrowing anything must not linger as something broader
        // that was never authored.
        _schema.Automations.RemoveAll(a =>
            a.Conditions.Any(c => string.Equals(c.Field, field.Name, StringComparison.OrdinalIgnoreCase)) ||
            a.Actions.Any(x => x.Kind == VibeAutomationActionKind.SetField
                && string.Equals(x.Field ?? string.Empty, field.Name, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Fields a comparison rule can use: any stored field.</summary>
    private List<VibeField> ComparableFields => StoredFields;

    // Options of the "value" field of the condition currently being built, if it's a dropdown.
    private List<string>? ReqWhenOptions =>
        !string.IsNullOrEmpty(_reqWhenField) ? _schema?.Field(_reqWhenField)?.Options : null;

    // Automation value suggestions: the option list of the watched/target field, when it has one.
    // Dates take "@today"-style relative sentinels (typed directly) which re-resolve every day.
    private List<string>? AutoWhenOptions => OptionsOf(_autoWhenField);
    private List<VibeField> AutoActionFields => _schema!.Fields.Where(f => f.IsStored && !f.IsAutoNumber).ToList();
    private List<string>? AutoActionOptions => OptionsOf(_autoActionField);

    /// <summary>Options for a named field: a workflow's states count as options too (the list a
    /// status/priority condition or target is picked from); everything else by declared type.</summary>
    private List<string>? OptionsOf(string? fieldName)
    {
        var f = string.IsNullOrEmpty(fieldName) ? null : _schema?.Field(fieldName);
        if (f is null) return null;
        // A workflow field's states are offered as options even when its declared type is not
        // Select.
        if (f.IsWorkflow) return f.Workflow!.States.Select(s => s.Name).ToList();
        return f.Type is VibeFieldType.Select or VibeFieldType.MultiSelect ? f.Options : null;
    }

    /// <summary>
    /// Fixed sample values for the preview only; other types get null and render empty.
    /// </summary>
    private static string PreviewValue(VibeField f) => f.Type switch
    {
        VibeFieldType.Date => "2026-06-24",
        VibeFieldType.Boolean => "false",
        VibeFieldType.AutoNumber => VibeAutoNumber.Sample(f),
        _ => null!
    };

    // --- conversational command (typed or spoken) ------------------------------------------

    private async Task OnCmdKey(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") await ApplyCommandAsync();
    }

    /// <summary>Interprets the spoken/typed command against the schema and applies the resulting
    /// field changes; the preview reflects them right away, saving stays explicit.</summary>
    private async Task ApplyCommandAsync()
    {
        // The _interpreting flag blocks re-entry from Enter, the Apply button and dictation
        // arriving together; a null schema means the page never loaded an entity.
        if (_interpreting || string.IsNullOrWhiteSpace(_command) || _schema is null) return;
        _interpreting = true;
        _commandMsg = null;
        // Renders the busy state before awaiting the interpreter so the input and buttons disable
        // while the command runs.
        await InvokeAsync(StateHasChanged);
        try
        {
            var interpret = Interpreter.InterpretAsync(_command.Trim(), _schema);
            // Races the interpreter against a 15-second delay; on timeout the interpret task is
            // not cancelled, it just stops being awaited, and any result it later produces is
            // discarded because nothing applies it.
            if (await Task.WhenAny(interpret, Task.Delay(TimeSpan.FromSeconds(15))) != interpret)
            {
                _commandMsg = "That took too long, so I stopped. Try a simpler change like “add a priority field” or “make notes full width”. (Colors and conditional formatting aren't supported yet.)";
                return;
            }
            var result = await interpret;
            // An empty op list is not an error: the interpreter's own message is shown when it
            // gave one, otherwise a fallback with example phrasings.
            if (result.Ops.Count == 0)
            {
                _commandMsg = result.Message ?? "I couldn't turn that into a field change. Try “move amount above date”, “rename Notes to Details”, or “add a priority field”. (Colors and conditional formatting aren't supported yet.)";
                return;
            }
            var notes = VibeFormCommandApplier.Apply(_schema, result.Ops);
            _commandMsg = string.Join(" ", notes);
            // The command text is cleared only after the ops applied, so a failed or timed-out
            // command stays in the box to be edited and retried.
            _command = string.Empty;
        }
        catch (Exception ex)
        {
            _commandMsg = "Sorry, I couldn't apply that.";
            MauiProgram.LogToFile($"FormDesigner command failed: {ex.Message}");
        }
        finally
        {
            // Reset in finally so an exception or timeout never leaves the command bar locked.
            _interpreting = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task StartListeningAsync()
    {
        try
        {
            _listening = true;
            _commandMsg = "Listening…";
            // _selfRef lets the script call back OnDictation, OnDictationError and
            // OnDictationEnded; if the call throws, the listening state is rolled back.
            await JS.InvokeVoidAsync("vibesSpeech.start", _selfRef);
        }
        catch (Exception ex)
        {
            _listening = false;
            _commandMsg = "Speech isn't available here — please type your command.";
            MauiProgram.LogToFile($"Speech start failed: {ex.Message}");
        }
    }

    /// <summary>Receives the dictated transcript and applies it as a command.</summary>
    [JSInvokable]
    public async Task OnDictation(string transcript)
    {
        _command = transcript;
        _listening = false;
        await InvokeAsync(StateHasChanged);
        // ApplyCommandAsync does nothing if an interpretation is already running, so a transcript
        // arriving mid-command only replaces the text in the box.
        await ApplyCommandAsync();
        await InvokeAsync(StateHasChanged);
    }

    [JSInvokable]
    public async Task OnDictationError(string message)
    {
        _listening = false;
        _commandMsg = message;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>Handles the browser's end-of-dictation callback.</summary>
    [JSInvokable]
    public Task OnDictationEnded()
    {
        _listening = false;
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>Saves the entity's schema through the migration-safe update path and returns to
    /// the app, showing what changed.</summary>
    private async Task SaveAsync()
    {
        if (_app is null || _schema is null || _saving) return;
        _saving = true;
        try
        {
            // The report says whether saving migrated existing data; its summary is sent to the
            // app page through the "saved" query parameter.
            var (_, report) = await Vibes.UpdateEntitySchemaAsync(_app.Id, _schema.EntityId, _schema);
            UiState.NotifyAppsChanged();
            var message = report.ChangedData ? report.Summary() : "Saved.";
            var entity = string.IsNullOrWhiteSpace(_schema.EntityId) ? string.Empty : "&entity=" + Uri.EscapeDataString(_schema.EntityId);
            Nav.NavigateTo($"/app/{_app.Slug}?saved={Uri.EscapeDataString(message)}{entity}");
        }
        catch (Exception ex)
        {
            _commandMsg = "Couldn't save changes.";
            MauiProgram.LogToFile($"FormDesigner save failed: {ex}");
            // _saving is reset only on failure; on success the page navigates away with the button
            // still disabled.
            _saving = false;
        }
    }

    public void Dispose()
    {
        // Releases the .NET reference held by the speech script; callbacks after disposal can no
        // longer reach this component.
        _selfRef?.Dispose();
    }
}
