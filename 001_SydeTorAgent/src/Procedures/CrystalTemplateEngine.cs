/*
 * Checks and fills invocation templates in which "{{name}}" marks a slot and "{{{{" or "}}}}"
 * stand for literal double braces. TryExtractPlaceholders and TryExpandSinglePass scan left to
 * right by the same rules, so a template that extracts cleanly parses the same way during
 * expansion. Expansion also needs every name to be present in slotValues.
 * TryFormatValidatedSlotValue turns one JSON value into such a slot string after checking it
 * against its safety class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SydeTor.Agent.Procedures;

/// <summary>
/// Safe single-pass template evaluator for recipe invocation templates.
/// Supports doubled literal braces ({{{{ and }}}}) and validates slot safety classes.
/// </summary>
public static partial class CrystalTemplateEngine
{
    /// <summary>
    /// Placeholder names start with a letter or underscore and are at most 32 characters of ASCII
    /// letters, digits and underscores.
    /// </summary>
    [GeneratedRegex("^[a-zA-Z_][a-zA-Z0-9_]{0,31}$", RegexOptions.CultureInvariant)]
    internal static partial Regex IdentifierRegex();

    /// <summary>
    /// Matches one or more characters from ASCII letters, digits and ._:/+,=-, so spaces, quotes,
    /// ';' and '$' cannot occur.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9._:/+,=-]+$", RegexOptions.CultureInvariant)]
    internal static partial Regex StrictTokenCharsRegex();

    /// <summary>
    /// Extracts bounded, validated placeholder names from a template string.
    /// Handles literal brace sequences ({{{{ and }}}}) to avoid false-positive slot detections.
    /// </summary>
    public static bool TryExtractPlaceholders(string template, out List<string> placeholders, out string error)
    {
        // The list is created up front, so on failure it still holds the names found before the
        // error.
        placeholders = new List<string>();
        error = null;
        if (string.IsNullOrEmpty(template))
        {
            error = "Template cannot be empty.";
            return false;
        }

        int i = 0;
        while (i < template.Length)
        {
            // Quadruple braces are tested before the double-brace opener, so "{{{{" is skipped as
            // a literal and not read as the start of a placeholder.
            if (i + 3 < template.Length && template[i] == '{' && template[i + 1] == '{' && template[i + 2] == '{' && template[i + 3] == '{')
            {
                i += 4;
                continue;
            }

            if (i + 3 < template.Length && template[i] == '}' && template[i + 1] == '}' && template[i + 2] == '}' && template[i + 3] == '}')
            {
                i += 4;
                continue;
            }

            if (i + 1 < template.Length && template[i] == '{' && template[i + 1] == '{')
            {
                // The name runs to the first "}}" after the opener, with no nesting. "{{a b}}"
                // fails the identifier check, and "{{x" with no closer fails here.
                int close = template.IndexOf("}}", i + 2, StringComparison.Ordinal);
                if (close < 0)
                {
                    error = "Unclosed '{{' placeholder in template.";
                    return false;
                }

                string name = template.Substring(i + 2, close - (i + 2));
                if (!IdentifierRegex().IsMatch(name))
                {
                    error = $"Invalid template placeholder name '{name}'.";
                    return false;
                }

                // Names are kept in order of appearance and repeats are not removed, so
                // "{{a}}-{{a}}" yields two entries.
                placeholders.Add(name);
                i = close + 2;
                continue;
            }

            // A lone "}}" outside a placeholder is an error, not literal text; literal closing
            // braces must be written as "}}}}".
            if (i + 1 < template.Length && template[i] == '}' && template[i + 1] == '}')
            {
                error = "Unmatched '}}' in template.";
                return false;
            }

            i++;
        }

        return true;
    }

    /// <summary>
    /// Performs a single-pass evaluation of the template, expanding declared placeholders
    /// to their pre-validated slot values. Does not evaluate or expand braces inside expanded text.
    /// </summary>
    public static bool TryExpandSinglePass(
        string template,
        IReadOnlyDictionary<string, string> slotValues,
        out string rendered,
        out string error)
    {
        rendered = string.Empty;
        error = null;
        if (string.IsNullOrEmpty(template))
        {
            error = "Template cannot be empty.";
            return false;
        }

        // The scan matches TryExtractPlaceholders, but literal pairs are emitted and placeholders
        // are replaced. For example, "run {{{{x}}}} {{n}}" with n = "5" renders "run {{x}} 5".
        StringBuilder sb = new StringBuilder(template.Length + 32);
        int i = 0;
        while (i < template.Length)
        {
            if (i + 3 < template.Length && template[i] == '{' && template[i + 1] == '{' && template[i + 2] == '{' && template[i + 3] == '{')
            {
                sb.Append("{{");
                i += 4;
                continue;
            }

            if (i + 3 < template.Length && template[i] == '}' && template[i + 1] == '}' && template[i + 2] == '}' && template[i + 3] == '}')
            {
                sb.Append("}}");
                i += 4;
                continue;
            }

            if (i + 1 < template.Length && template[i] == '{' && template[i + 1] == '{')
            {
                int close = template.IndexOf("}}", i + 2, StringComparison.Ordinal);
                if (close < 0)
                {
                    error = "Unclosed '{{' placeholder in template.";
                    return false;
                }

                string name = template.Substring(i + 2, close - (i + 2));
                if (!IdentifierRegex().IsMatch(name))
                {
                    error = $"Invalid template placeholder name '{name}'.";
                    return false;
                }

                // A name missing from slotValues stops rendering. rendered then stays empty and
                // holds no partial output.
                if (!slotValues.TryGetValue(name, out string value))
                {
                    error = $"Unknown template slot '{name}'.";
                    return false;
                }

                // The value is appended verbatim and the scan resumes after the closing braces, so
                // braces inside a slot value are never read as placeholders.
                sb.Append(value);
                i = close + 2;
                continue;
            }

            if (i + 1 < template.Length && template[i] == '}' && template[i + 1] == '}')
            {
                error = "Unmatched '}}' in template.";
                return false;
            }

            sb.Append(template[i]);
            i++;
        }

        rendered = sb.ToString();
        return true;
    }

    /// <summary>
    /// Serializes and validates an argument slot value according to its safety class.
    /// Rejects secrets, lexical traversal, and invalid paths.
    /// </summary>
    public static bool TryFormatValidatedSlotValue(
        JsonNode value,
        CrystalSlotSafetyClass safetyClass,
        int maxLength,
        string workspaceRoot,
        Func<string, string> workspacePathResolver,
        out string formatted,
        out string error)
    {
        formatted = string.Empty;
        error = null;

        // A null node, which includes a JSON null literal, is rejected for every safety class.
        if (value == null)
        {
            error = "Template slot resolved to null.";
            return false;
        }

        switch (safetyClass)
        {
            case CrystalSlotSafetyClass.StrictToken:
            {
                // A strict token must be a string that passes CrystalCodec's token check against
                // maxLength and contains no detected secret. The string is then used unchanged.
                if (!CrystalCodec.TryGetString(value, out string str))
                {
                    error = "strict_token slot requires a string value.";
                    return false;
                }
                if (!CrystalCodec.IsValidStrictToken(str, maxLength, out error))
                {
                    return false;
                }
                if (CrystalCodec.ContainsSecret(str))
                {
                    error = "Slot value contains a detected secret.";
                    return false;
                }
                formatted = str;
                return true;
            }
            case CrystalSlotSafetyClass.Path:
            {
                if (!CrystalCodec.TryGetString(value, out string path))
                {
                    error = "path slot requires a string value.";
                    return false;
                }
                // The path must pass the workspace check against workspaceRoot and the resolver.
                // The resolved form that check reports is discarded, so the caller's own path text
                // is what gets formatted.
                if (!CrystalCodec.TryValidateWorkspacePath(path, maxLength, workspaceRoot, workspacePathResolver, out _, out error))
                {
                    return false;
                }
                if (CrystalCodec.ContainsSecret(path))
                {
                    error = "Path slot value contains a detected secret.";
                    return false;
                }
                formatted = path;
                return true;
            }
            // Integers are written with the invariant culture, so -1234 renders as "-1234",
            // without group separators or a locale-specific minus sign.
            case CrystalSlotSafetyClass.Integer:
            {
                if (!CrystalCodec.TryGetInt64(value, out long intVal))
                {
                    error = "integer slot requires an integral JSON number.";
                    return false;
                }
                formatted = intVal.ToString(CultureInfo.InvariantCulture);
                return true;
            }
            case CrystalSlotSafetyClass.Boolean:
            {
                if (!CrystalCodec.TryGetBoolean(value, out bool boolVal))
                {
                    error = "boolean slot requires a JSON boolean.";
                    return false;
                }
                // Booleans render as the lowercase JSON literals whatever the culture.
                formatted = boolVal ? "true" : "false";
                return true;
            }
            // Any enum value without a case, including undefined numeric values, is refused.
            default:
                error = $"Unsupported slot safety class '{safetyClass}'.";
                return false;
        }
    }
}
