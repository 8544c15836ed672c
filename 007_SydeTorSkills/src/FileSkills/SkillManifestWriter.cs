/*
 * Serializes an authored skill manifest into YAML-style front matter between two --- lines, then a
 * blank line, then the trimmed body. Every free-text value passes through Scalar, which flattens
 * control characters and extra spaces and re-quotes values wrapped in quotes. Version and trust
 * level are fixed literals, not manifest fields.
 */
using System.Text;

namespace SydeTor.Skills.FileSkills;

public static class SkillManifestWriter
{
    public static string Write(AuthoredSkillManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        var sb = new StringBuilder();
        sb.AppendLine("---");
        sb.AppendLine($"name: {Scalar(manifest.Name)}");
        sb.AppendLine($"description: {Scalar(manifest.Description)}");
        sb.AppendLine("version: \"1.0.0\"");
        sb.AppendLine($"category: {Scalar(manifest.Category)}");
        sb.AppendLine("trust_level: Community");
        sb.AppendLine($"function_type: {Scalar(manifest.FunctionType)}");
        AppendList(sb, "keywords", manifest.Keywords);
        AppendList(sb, "allowed-tools", manifest.AllowedTools);
        // The functions key and each parameters block are left out when empty, and blank
        // descriptions get no line.
        if (manifest.Functions.Count > 0)
        {
            sb.AppendLine("functions:");
            foreach (var function in manifest.Functions)
            {
                sb.AppendLine($"  - name: {Scalar(function.Name)}");
                if (!string.IsNullOrWhiteSpace(function.Description))
                    sb.AppendLine($"    description: {Scalar(function.Description)}");
                sb.AppendLine($"    return_type: {Scalar(function.ReturnType)}");
                if (function.Parameters.Count > 0)
                {
                    sb.AppendLine("    parameters:");
                    foreach (var parameter in function.Parameters)
                    {
                        sb.AppendLine($"      - name: {Scalar(parameter.Name)}");
                        sb.AppendLine($"        type: {Scalar(parameter.Type)}");
                        if (!string.IsNullOrWhiteSpace(parameter.Description))
                            sb.AppendLine($"        description: {Scalar(parameter.Description)}");
                        sb.AppendLine($"        required: {(parameter.Required ? "true" : "false")}");
                    }
                }
            }
        }
        sb.AppendLine("---");
        sb.AppendLine();
        // Trimming lets the body start right after the blank separator line.
        sb.AppendLine(manifest.Body.Trim());
        return sb.ToString();
    }

    public static string Scalar(string value)
    {
        var clean = new StringBuilder((value ?? "").Length);
        foreach (var c in value ?? "") clean.Append(char.IsControl(c) ? ' ' : c);
        // Runs of spaces, including former control characters, collapse to single spaces and the
        // ends are stripped; e.g. "a\n\n b" becomes "a b", and null becomes "".
        var text = string.Join(' ', clean.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // A value wrapped in one kind of quote is wrapped again in the other, e.g. "x" becomes
        // '"x"', so its quotes stay part of the text.
        if (text.Length >= 2 && ((text[0] == '"' && text[^1] == '"') || (text[0] == '\'' && text[^1] == '\'')))
            return text[0] == '"' ? $"'{text}'" : $"\"{text}\"";
        return text;
    }

    private static void AppendList(StringBuilder sb, string key, IReadOnlyList<string> items)
    {
        // Items that clean to empty are dropped and case-insensitive duplicates keep the first
        // spelling; no key is written when nothing remains.
        var values = items.Select(Scalar).Where(item => item.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (values.Count == 0) return;
        sb.AppendLine($"{key}:");
        foreach (var item in values) sb.AppendLine($"  - {item}");
    }
}
