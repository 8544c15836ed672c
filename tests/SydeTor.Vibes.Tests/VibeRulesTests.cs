/*
 * Tests the Vibes rules through small cases, using plain string input throughout. A task schema
 * with text, select, number, pattern, date and long-text fields and two record rules drives the
 * record validator, which writes coerced values back into the record it is given. The value
 * coercion and relative-date helpers are then tested on their own. The remaining tests cover the
 * schema reconciler's id handling, the order in which the app type classifier picks a type, and a
 * full definition round trip through the JSON serializer context. TaskSchema returns a new schema
 * on every call, so a test that adds rules to it leaves the others unaffected; the locale test
 * sets the current culture and restores it.
 */
using System.Text.Json;
using SydeTor.Vibes;
using SydeTor.Vibes.Internal;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Tests;

/// <summary>The record, value and schema rules the Vibes part holds, and a definition's JSON round trip.</summary>
public sealed class VibeRulesTests
{
    /// <summary>
    /// Builds a new schema on every call. The Compare rule needs end on or after start, and the
    /// RequireWhen rule needs resolution once status equals Closed. Field order matters, because
    /// the round-trip test reaches the status select as index 6.
    /// </summary>
    private static VibeAppSchema TaskSchema() => new()
    {
        EntityName = "Task",
        EntityNamePlural = "Tasks",
        Fields =
        [
            new VibeField { Name = "title", Label = "Title", Type = VibeFieldType.Text, Required = true },
            new VibeField { Name = "priority", Label = "Priority", Type = VibeFieldType.Select, Options = ["Low", "High"], DefaultValue = "Low" },
            new VibeField { Name = "hours", Label = "Hours", Type = VibeFieldType.Number, Min = 0, Max = 40 },
            new VibeField { Name = "code", Label = "Code", Type = VibeFieldType.Text, Pattern = "^[A-Z]{3}$", PatternMessage = "Use three capitals." },
            new VibeField { Name = "start", Label = "Start", Type = VibeFieldType.Date },
            new VibeField { Name = "end", Label = "End", Type = VibeFieldType.Date },
            new VibeField { Name = "status", Label = "Status", Type = VibeFieldType.Select, Options = ["Open", "Closed"] },
            new VibeField { Name = "resolution", Label = "Resolution", Type = VibeFieldType.LongText },
        ],
        RecordRules =
        [
            new VibeRecordRule { Kind = VibeRecordRuleKind.Compare, Field = "end", OtherField = "start", Op = VibeFilterOp.GreaterOrEqual },
            new VibeRecordRule { Kind = VibeRecordRuleKind.RequireWhen, Field = "resolution", WhenField = "status", WhenOp = VibeFilterOp.Equals, WhenValue = "Closed" },
        ],
    };

    /// <summary>
    /// Fields that are not named are absent from the dictionary rather than set to null. A repeated
    /// field name would make ToDictionary throw.
    /// </summary>
    private static VibeRecord Record(params (string Field, object? Value)[] values) =>
        new() { Values = values.ToDictionary(v => v.Field, v => v.Value) };

    [Fact]
    public void Validator_coerces_a_valid_record_and_applies_defaults()
    {
        // Every value arrives as a string, as a form would send it. Priority is left out so its
        // select default is filled in, and the title carries spaces so the trimming shows.
        var record = Record(("title", " Write report "), ("hours", "2.5"), ("start", "2026-03-01"), ("end", "2026-03-02"), ("code", "ABC"));

        var result = VibeRecordValidator.ValidateAndCoerce(TaskSchema(), record);

        Assert.True(result.IsValid);
        // The same record's dictionary now holds the coerced values: trimmed text, a double for
        // the Number field, and a midnight DateTime for the Date field.
        Assert.Equal("Write report", record.Values["title"]);
        Assert.Equal(2.5, record.Values["hours"]);
        Assert.Equal("Low", record.Values["priority"]);
        Assert.Equal(new DateTime(2026, 3, 1), record.Values["start"]);
    }

    [Fact]
    public void Validator_reports_each_field_error_and_keeps_the_raw_values()
    {
        // Each value breaks one check: Urgent is not an option, 41 is above Max 40, lower case
        // fails the pattern, and the date text cannot be parsed. Title is missing altogether.
        var record = Record(("priority", "Urgent"), ("hours", "41"), ("code", "abc"), ("start", "not a date"));

        var result = VibeRecordValidator.ValidateAndCoerce(TaskSchema(), record);

        Assert.False(result.IsValid);
        // Keyed by field, so any second error on the same field would make ToDictionary throw; the
        // test therefore also shows one error per field here.
        var errors = result.Errors.ToDictionary(e => e.Field!, e => e.Message);
        Assert.Equal("Title is required.", errors["title"]);
        Assert.Equal("Priority must be one of: Low, High.", errors["priority"]);
        Assert.Equal("Hours must be at most 40.", errors["hours"]);
        // When a PatternMessage is set, that exact text is reported.
        Assert.Equal("Use three capitals.", errors["code"]);
        Assert.Contains("is not a valid date", errors["start"]);
        // A record that fails keeps its raw input, so hours is still the string 41 and not a
        // number.
        Assert.Equal("41", record.Values["hours"]);
    }

    [Fact]
    public void Validator_applies_comparison_and_required_when_rules()
    {
        var schema = TaskSchema();
        var backwards = Record(("title", "x"), ("start", "2026-03-05"), ("end", "2026-03-01"));
        // Status is lower case here, yet the single expected error is the RequireWhen one. So
        // neither the select check nor the rule's Equals test treats the case difference as a
        // mismatch.
        var closedWithoutResolution = Record(("title", "x"), ("status", "closed"));
        var closedWithResolution = Record(("title", "x"), ("status", "Closed"), ("resolution", "Done"));

        var comparison = VibeRecordValidator.ValidateAndCoerce(schema, backwards);
        var requireWhen = VibeRecordValidator.ValidateAndCoerce(schema, closedWithoutResolution);

        // The message uses the fields' labels and words GreaterOrEqual as "on or after".
        Assert.Equal("End must be on or after Start.", Assert.Single(comparison.Errors).Message);
        Assert.Equal("Resolution is required when Status is “Closed”.", Assert.Single(requireWhen.Errors).Message);
        Assert.True(VibeRecordValidator.ValidateAndCoerce(schema, closedWithResolution).IsValid);
    }

    [Fact]
    public void Validator_reports_a_filled_field_that_fails_its_own_check_only_once()
    {
        var schema = TaskSchema();
        // Adds a second RequireWhen on code. Code is filled but fails its pattern, so only the
        // pattern error is expected and no extra "required" error is added.
        schema.RecordRules.Add(new VibeRecordRule { Kind = VibeRecordRuleKind.RequireWhen, Field = "code", WhenField = "status", WhenOp = VibeFilterOp.Equals, WhenValue = "Closed" });
        var closedWithBadCode = Record(("title", "x"), ("status", "Closed"), ("resolution", "Done"), ("code", "abc"));

        var result = VibeRecordValidator.ValidateAndCoerce(schema, closedWithBadCode);

        Assert.Equal("Use three capitals.", Assert.Single(result.Errors).Message);
    }

    [Fact]
    public void Coercion_parses_input_per_field_type()
    {
        // An Integer field turns 2.5 into the long 2. A Rating field caps 9 at 5.
        Assert.Equal(2L, VibeValueCoercion.FromInput(new VibeField { Type = VibeFieldType.Integer }, "2.5"));
        Assert.Equal(5L, VibeValueCoercion.FromInput(new VibeField { Type = VibeFieldType.Rating }, "9"));
        // Boolean accepts words such as Yes, and whitespace-only input becomes null rather than a
        // parse error.
        Assert.Equal(true, VibeValueCoercion.FromInput(new VibeField { Type = VibeFieldType.Boolean }, "Yes"));
        Assert.Null(VibeValueCoercion.FromInput(new VibeField { Type = VibeFieldType.Number }, "   "));
        // MultiSelect takes either comma text, with items trimmed and empty items dropped, or a
        // JSON array.
        Assert.Equal(new List<string> { "a", "b" }, VibeValueCoercion.FromInput(new VibeField { Type = VibeFieldType.MultiSelect }, " a, ,b "));
        Assert.Equal(new List<string> { "x", "y" }, VibeValueCoercion.FromInput(new VibeField { Type = VibeFieldType.MultiSelect }, "[\"x\",\"y\"]"));
        // Date input may be a relative token, resolved against VibeRelativeDates.Today.
        Assert.Equal(VibeRelativeDates.Today.AddDays(-1), VibeValueCoercion.FromInput(new VibeField { Type = VibeFieldType.Date }, "@yesterday"));
        // Text that a Number field cannot parse throws FormatException here, whereas
        // ToStorageForFilter returns null for such text.
        Assert.Throws<FormatException>(() => VibeValueCoercion.FromInput(new VibeField { Label = "Hours", Type = VibeFieldType.Number }, "lots"));
    }

    [Fact]
    public void Coercion_reads_a_decimal_comma_in_a_locale_that_writes_one()
    {
        // The culture is saved so the finally block can restore it. Otherwise the German culture
        // would go on changing number parsing for later code on this thread.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            // Under de-DE the comma is the decimal separator, so 1,5 reads as one and a half.
            Assert.Equal(1.5, VibeValueCoercion.FromInput(new VibeField { Type = VibeFieldType.Number }, "1,5"));
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void Coercion_round_trips_through_storage()
    {
        var date = new VibeField { Type = VibeFieldType.Date };
        var tags = new VibeField { Type = VibeFieldType.MultiSelect };
        var links = new VibeField { Type = VibeFieldType.Reference, ReferenceMulti = true };
        var flag = new VibeField { Type = VibeFieldType.Boolean };

        // A Date is stored as a date-only string, so the time of day is dropped, and it reads back
        // as midnight.
        Assert.Equal("2026-03-01", VibeValueCoercion.ToStorage(date, new DateTime(2026, 3, 1, 17, 45, 0)));
        Assert.Equal(new DateTime(2026, 3, 1), VibeValueCoercion.FromStorage(date, "2026-03-01"));
        // MultiSelect is stored as JSON array text, while reading from storage also accepts comma
        // text.
        Assert.Equal("[\"a\",\"b\"]", VibeValueCoercion.ToStorage(tags, "a, b"));
        Assert.Equal(new List<string> { "a", "b" }, VibeValueCoercion.FromStorage(tags, "a, b"));
        // A multi-reference id list survives ToStorage followed by FromStorage unchanged.
        Assert.Equal(new List<string> { "id1", "id2" }, VibeValueCoercion.FromStorage(links, VibeValueCoercion.ToStorage(links, new List<string> { "id1", "id2" })));
        // Booleans are stored as longs, 1 for true and 0 for false, and the word on counts as
        // true.
        Assert.Equal(1L, VibeValueCoercion.ToStorage(flag, "on"));
        Assert.Equal(false, VibeValueCoercion.FromStorage(flag, 0L));
        // Filter input that cannot be parsed gives null instead of throwing.
        Assert.Null(VibeValueCoercion.ToStorageForFilter(new VibeField { Type = VibeFieldType.Integer }, "many"));
    }

    [Fact]
    public void Relative_dates_resolve_offsets_and_period_bounds()
    {
        // Today is read once so that every expectation below uses the same day.
        var today = VibeRelativeDates.Today;

        // Tokens ignore case and spaces, and units may be spelled out (Days) or abbreviated (w, so
        // 2w is 14 days).
        Assert.True(VibeRelativeDates.TryResolve("@Today - 7 Days", out var weekAgo));
        Assert.Equal(today.AddDays(-7), weekAgo);
        Assert.True(VibeRelativeDates.TryResolve("@today+2w", out var inTwoWeeks));
        Assert.Equal(today.AddDays(14), inTwoWeeks);
        Assert.True(VibeRelativeDates.TryResolve("@start_of_month", out var monthStart));
        Assert.Equal(new DateTime(today.Year, today.Month, 1), monthStart);
        // Weeks start on Monday, so the week start lies zero to six days before today.
        Assert.True(VibeRelativeDates.TryResolve("@weekstart", out var weekStart));
        Assert.Equal(DayOfWeek.Monday, weekStart.DayOfWeek);
        Assert.InRange((today - weekStart).TotalDays, 0, 6);
        // Unknown tokens fail, and so does an offset such as 9999 years that would leave
        // DateTime's range.
        Assert.False(VibeRelativeDates.TryResolve("@someday", out _));
        Assert.False(VibeRelativeDates.TryResolve("@today+9999y", out _));
        // Describe gives readable text, with a true minus sign and a plural unit, and returns a
        // plain date trimmed but otherwise unchanged.
        Assert.Equal("today − 3 days", VibeRelativeDates.Describe("@today-3d"));
        Assert.Equal("2026-01-01", VibeRelativeDates.Describe(" 2026-01-01 "));
    }

    [Fact]
    public void Schema_reconciler_keeps_ids_by_id_then_by_name_and_never_shares_one()
    {
        var existing = new VibeAppSchema
        {
            Fields = [new VibeField { Id = "a", Name = "title" }, new VibeField { Id = "b", Name = "notes" }],
        };
        // The updated list has a blank id whose name matches notes only when case is ignored, the
        // kept id a under a new name, and a second field claiming the same id a.
        var updated = new VibeAppSchema
        {
            Fields =
            [
                new VibeField { Id = "", Name = "Notes" },
                new VibeField { Id = "a", Name = "heading" },
                new VibeField { Id = "a", Name = "copy" },
            ],
        };

        VibeSchemaReconciler.CarryOverIds(existing, updated);

        // The blank-id field is matched by name, ignoring case, and takes b. The first claim of a
        // keeps it, and the later duplicate gets a fresh id, so no two fields share one.
        Assert.Equal("b", updated.Fields[0].Id);
        Assert.Equal("a", updated.Fields[1].Id);
        Assert.NotEqual("a", updated.Fields[2].Id);
        Assert.Equal(3, updated.Fields.Select(f => f.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count());

        // EnsureIds treats ids that differ only in case as duplicates and a blank id as missing.
        // The first X keeps its id, and each of the others gets a new distinct one.
        var duplicates = new VibeAppSchema { Fields = [new VibeField { Id = "X" }, new VibeField { Id = "x" }, new VibeField { Id = " " }] };
        VibeSchemaReconciler.EnsureIds(duplicates);
        Assert.Equal("X", duplicates.Fields[0].Id);
        Assert.Equal(3, duplicates.Fields.Select(f => f.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count());
    }

    [Fact]
    public void App_type_classifier_ranks_connectors_then_host_actions_then_kind()
    {
        VibeAppDefinition App(Action<VibeAppDefinition> shape)
        {
            var app = new VibeAppDefinition();
            shape(app);
            return app;
        }

        // A messaging connector outranks host actions, and host actions outrank the kind, so an
        // arcade game with host actions is still Automation. The kind decides only when neither is
        // present. Schema automations also give Automation, and an empty definition is an
        // Application.
        Assert.Equal(VibeAppType.Connector, VibeAppTypeClassifier.Classify(App(a =>
        {
            a.MessagingConnectors.Add(new VibeMessagingConnectorSpec());
            a.HostActions.Add(new VibeHostAction());
        })));
        Assert.Equal(VibeAppType.Automation, VibeAppTypeClassifier.Classify(App(a => { a.HostActions.Add(new VibeHostAction()); a.Kind = VibeAppKind.ArcadeGame; })));
        Assert.Equal(VibeAppType.Game, VibeAppTypeClassifier.Classify(App(a => a.Kind = VibeAppKind.ArcadeGame)));
        Assert.Equal(VibeAppType.Utility, VibeAppTypeClassifier.Classify(App(a => a.Kind = VibeAppKind.WeatherTool)));
        Assert.Equal(VibeAppType.Automation, VibeAppTypeClassifier.Classify(App(a => a.Schema.Automations.Add(new VibeAutomationRule()))));
        Assert.Equal(VibeAppType.Application, VibeAppTypeClassifier.Classify(new VibeAppDefinition()));
    }

    [Fact]
    public void Definition_round_trips_through_the_json_context()
    {
        // The definition fills every nested part the JSON context must carry: a secondary entity,
        // a scheduled agent and a human request here, and below a workflow and a view.
        var app = new VibeAppDefinition
        {
            Id = "app1",
            Slug = "tasks",
            Name = "Tasks",
            Kind = VibeAppKind.Records,
            Schema = TaskSchema(),
            SecondaryEntities = [new VibeAppSchema { EntityId = "people", EntityName = "Person", Fields = [new VibeField { Name = "name", Type = VibeFieldType.Text }] }],
            Agents = [new VibeAgent { Name = "Planner", LoopType = VibeAgentLoopType.Scheduled, Schedule = new VibeAgentSchedule { TimesOfDay = ["08:00"], WeekdaysOnly = true } }],
            HumanRequests = [new VibeHumanRequest { Title = "Key?", RequestedFields = [new VibeHumanRequestField { Key = "apiKey", ValueType = "secret", Required = true }] }],
        };
        // Index 6 is the status select in TaskSchema.
        app.Schema.Fields[6].Workflow = new VibeWorkflowSpec
        {
            States = [new VibeWorkflowState { Name = "Open", IsInitial = true, Next = ["Closed"] }, new VibeWorkflowState { Name = "Closed" }],
            Guards = [new VibeWorkflowGuard { To = "Closed", RequireFields = ["resolution"] }],
        };
        app.Schema.Views.Add(new VibeView { Name = "Overdue", Kind = VibeViewKind.List, Filters = [new VibeViewFilter { Field = "end", Op = VibeFilterOp.Before, Value = "@today" }] });

        var json = JsonSerializer.Serialize(app, VibeDefinitionJsonContext.Default.VibeAppDefinition);
        var back = JsonSerializer.Deserialize(json, VibeDefinitionJsonContext.Default.VibeAppDefinition)!;

        // The serialized JSON must not contain EffectiveType or IsRecordWorkflow properties.
        Assert.DoesNotContain("\"EffectiveType\"", json);
        Assert.DoesNotContain("\"IsRecordWorkflow\"", json);
        Assert.Equal("tasks", back.Slug);
        Assert.Equal(VibeAppKind.Records, back.Kind);
        // IsMultiEntity is expected to be true with the one secondary entity, and Entity finds
        // that entity by its EntityId ignoring case.
        Assert.True(back.IsMultiEntity);
        Assert.Equal("Person", back.Entity("PEOPLE").EntityName);
        Assert.Equal(app.Schema.Fields.Select(f => (f.Id, f.Name, f.Type)), back.Schema.Fields.Select(f => (f.Id, f.Name, f.Type)));
        Assert.Equal("Closed", Assert.Single(back.Schema.Fields[6].Workflow!.Guards).To);
        // InitialState comes back as the state marked IsInitial.
        Assert.Equal("Open", back.Schema.Fields[6].Workflow!.InitialState);
        Assert.Equal(VibeRecordRuleKind.RequireWhen, back.Schema.RecordRules[1].Kind);
        // The filter was built with Before, and LessThan is expected back, so the two end up as
        // the same operator.
        Assert.Equal(VibeFilterOp.LessThan, Assert.Single(back.Schema.Views[0].Filters).Op);
        Assert.Equal(new[] { "08:00" }, back.Agents[0].Schedule!.TimesOfDay);
        Assert.True(back.HumanRequests[0].RequestedFields[0].Required);
        Assert.Equal(app.CreatedUtc, back.CreatedUtc);
    }
}
