/*
 * Turns one typed or spoken form command into designer ops through a single JSON model call.
 * InterpretAsync puts the form's fields in the prompt, top to bottom with label, type, width and
 * the required flag, and asks for a reply that fits Schema. Each reply op passes through ToOp,
 * which yields either a VibeFormOp or a note saying why it was dropped. The model's own message
 * comes first among those notes. Failures of the model call come back as a Message rather than an
 * exception, except cancellation through the caller's token.
 */
using System.Text.Json;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Vibes.Internal;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Builder;

/// <summary>
/// The form designer's typed or spoken commands, turned into <see cref="VibeFormOp"/>s by the assistant routed for
/// <see cref="FunctionType"/>. The model sees the form's fields; ops on fields the form does not have, or of kinds it does
/// not know, are dropped with a note. Nothing is applied here (the designer applies the ops).
/// </summary>
public sealed class VibeFormCommandInterpreter : IVibeFormCommandInterpreter
{
    public const string FunctionType = "vibe-form-command";

    /// <summary>
    /// Every op must carry kind, field and value as strings; ToOp maps a kind word to
    /// VibeFormOpKind by removing underscores, so set_width becomes SetWidth.
    /// </summary>
    private const string Schema =
        "{\"type\":\"object\",\"required\":[\"ops\"],\"properties\":{" +
        "\"ops\":{\"type\":\"array\",\"minItems\":1,\"items\":{\"type\":\"object\",\"required\":[\"kind\",\"field\",\"value\"],\"properties\":{" +
        "\"kind\":{\"type\":\"string\",\"enum\":[\"move\",\"set_width\",\"rename\",\"add_field\",\"remove_field\",\"set_type\",\"set_required\",\"set_display_code\"]}," +
        "\"field\":{\"type\":\"string\",\"description\":\"Name or label of the field; the new field's label for add_field\"}," +
        "\"value\":{\"type\":\"string\",\"description\":\"move: the field to put it above; set_width: full or half; rename: the new label; add_field and set_type: the type " +
        "(text, long_text, number, integer, boolean, date, date_time, select, multi_select, url, email, phone, currency, rating, attachment, percent); set_required: true or false; set_display_code: the short column heading\"}}}}," +
        "\"message\":{\"type\":\"string\"}}}";

    private readonly ILlmRouter? _router;

    public VibeFormCommandInterpreter(ILlmRouter? router = null)
    {
        _router = router;
    }

    public async Task<VibeFormCommandResult> InterpretAsync(string command, VibeAppSchema schema, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(schema);
        // Returns before the router check, so a blank command never reaches the model.
        if (string.IsNullOrWhiteSpace(command)) return new VibeFormCommandResult { Message = "Say what to change on the form." };
        if (_router is null) return NoAssistant();

        VibeFormCommandReply? reply;
        try
        {
            // Listed in form order so the model can answer "move X above Y" against what the
            // person sees.
            var fields = schema.ResolveFormFields()
                .Select(f => $"- {f.Field.Name} (“{f.Field.Label}”, {f.Field.Type}, {f.Width.ToString().ToLowerInvariant()} width{(f.Field.Required ? ", required" : "")})");
            var prompt =
                $"You edit the form of the \"{schema.EntityNamePlural}\" records. Its fields, top to bottom:\n{string.Join("\n", fields)}\n" +
                "Turn the command into operations on these fields. If no operation can do what is asked, reply {\"ops\":[],\"message\":\"<why>\"}.\n" +
                VibeAssistantCalls.JsonContract(Schema) +
                "Command: " + command.Trim();
            reply = await VibeAssistantCalls.AskJsonAsync<VibeFormCommandReply>(_router, FunctionType, prompt, null, ct).ConfigureAwait(false);
        }
        catch (LlmRouteSelectionBlockedException)
        {
            return NoAssistant();
        }
        catch (JsonException)
        {
            return new VibeFormCommandResult { Message = "I couldn't understand the assistant's answer. Try a simpler change like “make notes full width”." };
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return new VibeFormCommandResult { Message = "The assistant could not be used: " + ex.Message };
        }

        var result = new VibeFormCommandResult();
        var notes = new List<string>();
        // A missing ops list yields no ops, and null entries are skipped.
        foreach (var op in reply?.Ops ?? [])
        {
            if (op is null) continue;
            var mapped = ToOp(op, schema, out var note);
            // ToOp sets a note only when it returns null, so each reply op yields either an op or
            // a note, never both.
            if (mapped is not null) result.Ops.Add(mapped);
            if (note is not null) notes.Add(note);
        }
        // The model's explanation comes first, e.g. "That needs a formula field. “sum” is not
        // something the form designer can do."
        if (!string.IsNullOrWhiteSpace(reply?.Message)) notes.Insert(0, reply.Message.Trim());
        // Null rather than empty text when nothing needs saying.
        result.Message = notes.Count == 0 ? null : string.Join(" ", notes);
        return result;
    }

    /// <summary>The op in the designer's terms, or null (with the reason) when it names an unknown kind or field.</summary>
    private static VibeFormOp? ToOp(VibeFormCommandReplyOp op, VibeAppSchema schema, out string? note)
    {
        note = null;
        // "set_width" and "set width" both become "setwidth", which the case-insensitive parse
        // accepts as SetWidth.
        var key = (op.Kind ?? string.Empty).Replace("_", string.Empty).Replace(" ", string.Empty);
        // Enum.TryParse also accepts numeric text such as "3", so all-digit keys are rejected, as
        // is an empty key.
        if (!Enum.TryParse<VibeFormOpKind>(key, ignoreCase: true, out var kind) || key.Length == 0 || key.All(char.IsDigit))
        {
            note = $"“{op.Kind}” is not something the form designer can do.";
            return null;
        }
        var field = op.Field?.Trim() ?? string.Empty;
        // && binds tighter than ||, so an empty field fails for every kind, while a field missing
        // from the schema fails for every kind except AddField, whose field is the new label.
        if (field.Length == 0 || kind != VibeFormOpKind.AddField && Find(schema, field) is null)
        {
            note = $"There is no field called “{field}”.";
            return null;
        }
        // Type values become an enum member name when ParseFieldType reads them. When it cannot,
        // AddField gets null, which the applier turns into Text, and SetType keeps the raw word,
        // which the applier parses again and reports if it fails.
        var value = kind is VibeFormOpKind.AddField or VibeFormOpKind.SetType
            ? VibeAssistantAppBuilder.ParseFieldType(op.Value)?.ToString() ?? (kind == VibeFormOpKind.AddField ? null : op.Value)
            : op.Value?.Trim();
        return new VibeFormOp(kind, field, value);
    }

    /// <summary>
    /// Name first, then label ignoring case, the same order the applier uses.
    /// </summary>
    private static VibeField? Find(VibeAppSchema schema, string nameOrLabel) =>
        schema.Field(nameOrLabel) ?? schema.Fields.FirstOrDefault(f => string.Equals(f.Label, nameOrLabel, StringComparison.OrdinalIgnoreCase));

    private static VibeFormCommandResult NoAssistant() =>
        new() { Message = "No assistant is set up, so typed commands can't be understood yet. Connect one in Settings, or change the form by hand." };
}

/// <summary>The assistant's answer to a form command.</summary>
internal sealed class VibeFormCommandReply
{
    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<VibeFormCommandReplyOp> Ops { get; set; } = new();
    public string? Message { get; set; }
}

/// <summary>One op as the assistant writes it, with its kind as a word such as <c>set_width</c>.</summary>
internal sealed class VibeFormCommandReplyOp
{
    public string? Kind { get; set; }
    public string? Field { get; set; }
    public string? Value { get; set; }
}
