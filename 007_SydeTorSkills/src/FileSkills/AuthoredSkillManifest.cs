using System.Globalization;
using System.Text;

namespace SydeTor.Skills.FileSkills;

/// <summary>
/// One parameter of an authored skill function.
/// </summary>
/// <param name="Name">Parameter name.</param>
/// <param name="Type">Declared type tag.</param>
/// <param name="Description">One-line description.</param>
/// <param name="Required">Whether the parameter must be supplied.</param>
public sealed record AuthoredSkillParameter(
    string Name,
    string Type,
    string Description,
    bool Required);

/// <summary>
/// One invocable function of an authored skill.
/// </summary>
/// <param name="Name">Function name.</param>
/// <param name="Description">One-line description.</param>
/// <param name="ReturnType">Declared return type.</param>
/// <param name="Parameters">Declared parameters.</param>
public sealed record AuthoredSkillFunction(
    string Name,
    string Description,
    string ReturnType,
    IReadOnlyList<AuthoredSkillParameter> Parameters);

/// <summary>
/// A skill document in memory: frontmatter fields plus a markdown body.
/// </summary>
public sealed record AuthoredSkillManifest
{
    /// <summary>Skill name.</summary>
    public required string Name { get; init; }

    /// <summary>One-line description.</summary>
    public required string Description { get; init; }

    /// <summary>Optional category for grouping.</summary>
    public string? Category { get; init; }

    /// <summary>Function type tag.</summary>
    public string FunctionType { get; init; } = "External";

    /// <summary>Lookup keywords.</summary>
    public IReadOnlyList<string> Keywords { get; init; } = [];

    /// <summary>Tool names the skill is allowed to use.</summary>
    public IReadOnlyList<string> AllowedTools { get; init; } = [];

    /// <summary>Declared functions.</summary>
    public IReadOnlyList<AuthoredSkillFunction> Functions { get; init; } = [];

    /// <summary>Markdown body of the skill document.</summary>
    public required string Body { get; init; }
}

/// <summary>
/// Serializes an <see cref="AuthoredSkillManifest"/> to a skill document — YAML
/// frontmatter plus markdown body.
/// </summary>
public static class SkillManifestWriter
{
    // Scalars starting with any of these indicators would be parsed as YAML structure,
    // so they must be quoted on write.
    private const string LeadingIndicators = "#-?:,[]{}&*!|>'\"%@`";

    // YAML reserved words that must round-trip as strings. Without quoting, "on" and
    // "no" would come back as booleans and "~" as null, corrupting the manifest.
    private static readonly HashSet<string> ReservedWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "true", "false", "yes", "no", "on", "off", "y", "n", "null", "~",
    };

    /// <summary>
    /// Serializes a manifest to a skill document.
    /// </summary>
    /// <param name="manifest">The manifest to serialize.</param>
    /// <returns>YAML frontmatter plus markdown body.</returns>
    public static string Write(AuthoredSkillManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        var sb = new StringBuilder();

        sb.AppendLine("---");
        sb.AppendLine($"name: {Scalar(manifest.Name)}");
        sb.AppendLine($"description: {Scalar(manifest.Description)}");
        // Version and trust level are fixed here because the manifest has no fields for them.
        sb.AppendLine("version: \"1.0.0\"");
        sb.AppendLine($"category: {Scalar(manifest.Category)}");
        sb.AppendLine("trust_level: Community");
        sb.AppendLine($"function_type: {Scalar(manifest.FunctionType)}");

        AppendList(sb, "keywords", manifest.Keywords);
        AppendList(sb, "allowed-tools", manifest.AllowedTools);

        if (manifest.Functions.Count > 0)
        {
            sb.AppendLine("functions:");
            foreach (var fn in manifest.Functions)
            {
                sb.AppendLine($"  - name: {Scalar(fn.Name)}");
                if (!string.IsNullOrWhiteSpace(fn.Description))
                    sb.AppendLine($"    description: {Scalar(fn.Description)}");
                sb.AppendLine($"    return_type: {Scalar(fn.ReturnType)}");
                if (fn.Parameters.Count == 0)
                    continue;

                sb.AppendLine("    parameters:");
                foreach (var param in fn.Parameters)
                {
                    sb.AppendLine($"      - name: {Scalar(param.Name)}");
                    sb.AppendLine($"        type: {Scalar(param.Type)}");
                    if (!string.IsNullOrWhiteSpace(param.Description))
                        sb.AppendLine($"        description: {Scalar(param.Description)}");
                    // This is written as a bare boolean, not through Scalar, so it reads back as a
                    // boolean.
                    sb.AppendLine($"        required: {(param.Required ? "true" : "false")}");
                }
            }
        }

        sb.AppendLine("---");
        sb.AppendLine();
        // The body is trimmed and separated from the closing fence by one blank line.
        sb.AppendLine(manifest.Body.Trim());

        return sb.ToString();
    }

    /// <summary>
    /// Emits a YAML-safe scalar. Control characters are flattened to spaces and runs of
    /// spaces collapsed, and strings that YAML would parse as a non-string (reserved
    /// words, numbers) or as structure (leading indicator characters) are quoted.
    /// </summary>
    public static string Scalar(string? value)
    {
        // Control characters become spaces so that a newline in a value cannot start a new YAML
        // key or close the frontmatter early.
        var flat = new StringBuilder((value ?? string.Empty).Length);
        foreach (var c in value ?? string.Empty)
            flat.Append(char.IsControl(c) ? ' ' : c);

        // Splitting on spaces and dropping empty entries collapses runs and trims both ends, so "
        // a\t\tb " becomes "a b".
        var sanitized = string.Join(' ', flat.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));

        if (!NeedsQuotes(sanitized))
            return sanitized;

        // Backslashes are doubled before quotes are escaped. In the other order, the backslash
        // added for each quote would be doubled again, so a"b would become a\\"b instead of a\"b.
        var escaped = sanitized.Replace("\\", "\\\\", StringComparison.Ordinal)
                               .Replace("\"", "\\\"", StringComparison.Ordinal);
        return "\"" + escaped + "\"";
    }

    private static bool NeedsQuotes(string value)
    {
        // An empty value is written bare, so a null Category produces "category:" with nothing
        // after it.
        if (value.Length == 0)
            return false;
        if (LeadingIndicators.Contains(value[0]))
            return true;
        // An inner ": " or a trailing colon would be read as a mapping key, and " #" would start a
        // comment that cuts the value short.
        if (value.Contains(": ", StringComparison.Ordinal) || value.EndsWith(':') || value.Contains(" #", StringComparison.Ordinal))
            return true;
        if (ReservedWords.Contains(value))
            return true;
        // Text that looks numeric, such as 1.0 or 1e3, would come back as a number.
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
    }

    private static void AppendList(StringBuilder sb, string key, IReadOnlyList<string> items)
    {
        // Items are sanitized before the case-insensitive de-duplication. Entries that differ only
        // in spacing or case collapse to the first one, and items that flatten to nothing are
        // dropped.
        var values = items.Select(Scalar).Where(item => item.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // A list with no usable items leaves out its key entirely.
        if (values.Count == 0)
            return;

        sb.AppendLine($"{key}:");
        foreach (var item in values)
            sb.AppendLine($"  - {item}");
    }
}
