using System.Text.Json;
using System.Text.RegularExpressions;

namespace SydeTor.Abstractions.Security;

/// <summary>
/// Central, provider-/tool-/CLI-agnostic pattern when text is probably a USER password or
/// key-material secret. Shared by input redaction (ToolResultScrubber), structured-data egress
/// (the delegation envelope / definitions archive) and purpose refusal so that a secret is NOT
/// egressed to a third party even when no write-time registry resolved it. The replacement text
/// is supplied by the caller so each surface keeps its own [redacted:*] marker vocabulary.
/// Values already inside a {{secret:x}} reference are preserved — they stay LOCAL and resolve at
/// exec/egress time on the target host.
/// </summary>
public static partial class CredentialPatterns
{
    /// <summary>
    /// Control-character sentinel that survives JSON serialization/deserialization unchanged. It marks a
    /// secret reference hidden from string-level redaction until JSON values have been processed.
    /// </summary>
    private const char ReferenceGuard = '\u0001';

    // label or JSON/argument property = literal OR a secret reference
    [GeneratedRegex(@"(?<key>\b(?:password|passwd|pwd|pw|app[ _-]?password|app[ _-]?pw|secret|token|api[ _-]?key|access[ _-]?key|client[ _-]?secret)\b)\s*(?<sep>[:=])\s*(?:""(?<dq>[^""]+)""|'(?<sq>[^']+)'|(?<bare>[^\s,;]+))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AssignedCredentialRegex();

    // bare vendor-prefixed tokens with no label
    [GeneratedRegex(@"(?<![A-Za-z0-9])(?:sk-(?:ant-)?[A-Za-z0-9_\-]{20,}|gh[pousr]_[A-Za-z0-9]{20,}|xox[bpsare]-[A-Za-z0-9\-]{10,}|AKIA[0-9A-Z]{16}|pat-[a-z]{2}\d-[A-Za-z0-9\-]{20,}|AIza[A-Za-z0-9_\-]{20,})", RegexOptions.CultureInvariant)]
    private static partial Regex VendorTokenRegex();

    // JSON property credential = a credential-named property whose value is a quoted literal
    [GeneratedRegex(@"(?<key>[^""\r\n]{0,50}?(?:password|passwd|pwd|secret|token|api[ _-]?key|apikey|api))""\s*(?<sep>[:=])\s*""(?!(?:[^""\r\n]*://))(?<val>[^""\r\n]{4,})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex JsonPropertyCredentialRegex();

    // bearer token
    [GeneratedRegex(@"\b(?<scheme>[Bb]earer)\s+(?<token>[A-Za-z0-9._\-+/]{20,}={0,2})", RegexOptions.CultureInvariant)]
    private static partial Regex BearerTokenRegex();

    // PEM private key
    [GeneratedRegex(@"-----BEGIN (?:[A-Z0-9 ]+ )?PRIVATE KEY-----[\s\S]*?-----END (?:[A-Z0-9 ]+ )?PRIVATE KEY-----", RegexOptions.CultureInvariant)]
    private static partial Regex PemPrivateKeyRegex();

    /// <summary>
    /// Null or empty input is returned unchanged; otherwise scrubbing starts at depth 0, which
    /// limits how many times JSON strings that themselves hold JSON are parsed again.
    /// </summary>
    public static string Scrub(string text, string marker)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return ScrubCore(text, marker, 0);
    }

    /// <summary>
    /// Accepts a name of 1 to 120 characters; the negative lookahead refuses a reference whose
    /// whole name is a vendor-prefixed token, so such a token wrapped as a reference is not
    /// protected and the vendor pass still masks it.
    /// </summary>
    [GeneratedRegex(@"\{\{\s*secret\s*:\s*(?!(?:sk-(?:ant-)?[A-Za-z0-9_\-]{20,}|gh[pousr]_[A-Za-z0-9]{20,}|xox[bpsare]-[A-Za-z0-9\-]{10,}|AKIA[0-9A-Z]{16}|pat-[a-z]{2}\d-[A-Za-z0-9\-]{20,}|AIza[A-Za-z0-9_\-]{20,})\s*\}\})(?<name>[A-Za-z0-9_][A-Za-z0-9._/\-]{0,119})\s*\}\}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SecretReferenceRegex();

    /// <summary>
    /// Finds the placeholders written by ScrubCore and RedactPropertyValue; the captured index
    /// points into the references list of that same call.
    /// </summary>
    [GeneratedRegex(@"\x01(?<index>\d+)\x01", RegexOptions.CultureInvariant)]
    private static partial Regex ProtectedReferenceRegex();

    /// <summary>
    /// Each reference becomes spaces of the same length, so positions found in the blanked text
    /// still line up with the original; text without "{{" is returned as is.
    /// </summary>
    public static string BlankSecretReferences(string text)
    {
        return string.IsNullOrEmpty(text) || !text.Contains("{{", StringComparison.Ordinal)
            ? text
            : SecretReferenceRegex().Replace(text, static m => new string(' ', m.Length));
    }

    /// <summary>True for value-bearing source syntax: structured/provider tokens,
    /// standard authorization and key material, or a credential assignment carrying
    /// a literal operand. A {{secret:x}} reference is an explicit value path and is
    /// not source credential material.</summary>
    public static bool ContainsSourceCredentialLiteral(string text)
    {
        // Blanking first keeps a quoted reference such as password="{{secret:db}}" from being
        // counted as a quoted literal.
        text = BlankSecretReferences(text);
        if (string.IsNullOrWhiteSpace(text)) return false;
        if (BearerTokenRegex().IsMatch(text) || PemPrivateKeyRegex().IsMatch(text)
            || VendorTokenRegex().IsMatch(text)) return true;
        // A JSON-style property counts only when IsCredentialProperty accepts the whole captured
        // key, so a value under nextPageToken does not trigger.
        foreach (Match property in JsonPropertyCredentialRegex().Matches(text))
            if (IsCredentialProperty(property.Groups["key"].Value)
                && !string.IsNullOrWhiteSpace(property.Groups["val"].Value)) return true;
        // For label assignments only a quoted operand counts; a bare operand such as password=abc
        // does not make this method return true.
        foreach (Match assignment in AssignedCredentialRegex().Matches(text))
            if (!string.IsNullOrWhiteSpace(assignment.Groups["dq"].Value)
                || !string.IsNullOrWhiteSpace(assignment.Groups["sq"].Value)) return true;
        return false;
    }

    /// <summary>
    /// Reads the operand that starts at valueStart: a quoted operand runs to its closing quote, any
    /// other operand runs to a line break, ';' or ','. Returns true only when the operand is one or
    /// more references plus whitespace, e.g. "{{secret:db}}" gives true, while "{{secret:db}}x" or
    /// an unclosed quote gives false.
    /// </summary>
    private static bool AssignsSecretReference(string text, int valueStart)
    {
        var value = text.AsSpan(valueStart).TrimStart();
        if (value.IsEmpty) return false;
        string operand;
        if (value[0] is '"' or '\'')
        {
            var quote = value[0];
            var end = value.Slice(1).IndexOf(quote);
            if (end < 0) return false;
            operand = value.Slice(1, end).ToString();
        }
        else
        {
            var end = value.IndexOfAny("\r\n;,");
            operand = (end >= 0 ? value.Slice(0, end) : value).ToString();
        }
        return SecretReferenceRegex().IsMatch(operand)
            && string.IsNullOrWhiteSpace(BlankSecretReferences(operand));
    }

    private static string RedactValue(string value, string marker)
    {
        return value.Contains(ReferenceGuard)
            ? string.Concat(ProtectedReferenceRegex().Split(value).Select((piece, index) =>
                index % 2 == 1 ? $"{ReferenceGuard}{piece}{ReferenceGuard}" : piece.Trim().Length == 0 ? piece : marker))
            : marker;
    }

    /// <summary>
    /// Masks the value of a credential-named JSON property. It is masked whole unless it holds a
    /// reference, and it is also masked whole when it already carries a guard character, so a
    /// foreign guard is never read as an index.
    /// </summary>
    private static string RedactPropertyValue(string value, string marker)
    {
        if (!value.Contains("{{", StringComparison.Ordinal) || value.Contains(ReferenceGuard)) return marker;
        var references = new List<string>();
        var protectedText = SecretReferenceRegex().Replace(value, m =>
        {
            references.Add(m.Value);
            return $"{ReferenceGuard}{references.Count - 1}{ReferenceGuard}";
        });
        // "{{" appeared but no valid reference did, so nothing is kept.
        if (references.Count == 0) return marker;
        // Masks the text around the placeholders, then puts each original reference back by its
        // index.
        return ProtectedReferenceRegex().Replace(RedactValue(protectedText, marker), m =>
            references[int.Parse(m.Groups["index"].Value, System.Globalization.CultureInfo.InvariantCulture)]);
    }

    /// <summary>
    /// JSON parsing is attempted only below depth 16; deeper strings are handled as plain text.
    /// </summary>
    private static string ScrubCore(string text, string marker, int depth)
    {
        if (depth < 16 && TryScrubJson(text, marker, depth, out var wholeDocument)) return wholeDocument;

        var references = new List<string>();
        // References are protected only when "{{" is present and no guard is already in the text;
        // otherwise the list stays empty and the restore step below is skipped.
        var protectedText = !(text.Contains("{{", StringComparison.Ordinal) && !text.Contains(ReferenceGuard))
            ? text
            : SecretReferenceRegex().Replace(text, m =>
            {
                references.Add(m.Value);
                return $"{ReferenceGuard}{references.Count - 1}{ReferenceGuard}";
            });

        // The patterns run on the protected text, so a reference name such as token=... inside
        // {{secret:...}} cannot be matched.
        var scrubbed = ScrubPatterns(protectedText, marker);
        return references.Count == 0 ? scrubbed : ProtectedReferenceRegex().Replace(scrubbed, m =>
            references[int.Parse(m.Groups["index"].Value, System.Globalization.CultureInfo.InvariantCulture)]);
    }

    /// <summary>
    /// Runs the passes in a fixed order: PEM blocks, JSON-style properties, label assignments,
    /// bearer tokens, then vendor tokens. Each Contains or length test only skips a regex that
    /// could not match; for example, 27 is "Bearer " plus the 20-character minimum token. Text
    /// shorter than 4 characters is returned unchanged.
    /// </summary>
    private static string ScrubPatterns(string text, string marker)
    {
        if (text.Length < 4) return text;
        var result = text;

        // literal private-key block
        if (result.Contains("PRIVATE KEY", StringComparison.Ordinal))
            result = PemPrivateKeyRegex().Replace(result, marker);

        // assigned / property credentials — literals only, references preserved
        var mayHaveAssignment = result.IndexOfAny([':', '=']) >= 0;
        if (mayHaveAssignment && result.Contains('"', StringComparison.Ordinal))
            result = JsonPropertyCredentialRegex().Replace(result, match =>
            {
                // Names such as pageToken or cancellationToken keep their value.
                if (!IsCredentialProperty(match.Groups["key"].Value)) return match.Value;
                var val = match.Groups["val"];
                // Offset of the value inside the match, used to replace only the value and keep
                // the key, quotes and separator.
                var have = match.Groups["val"].Index - match.Index;
                // The marker is JSON-escaped and its outer quotes are dropped, so a marker
                // containing quotes or backslashes keeps the surrounding JSON string valid.
                var escaped = JsonSerializer.Serialize(marker)[1..^1];
                return match.Value[..have] + RedactValue(val.Value, escaped) + match.Value[(have + val.Length)..];
            });
        if (mayHaveAssignment)
            result = AssignedCredentialRegex().Replace(result, match =>
            {
                var label = match.Groups["key"].Value;
                var sep = match.Groups["sep"].Value;
                var val = match.Groups["dq"].Success ? match.Groups["dq"] : match.Groups["sq"].Success ? match.Groups["sq"] : match.Groups["bare"];
                // An operand holding a guard keeps its protected references, and only the text
                // around them is masked.
                if (val.Value.Contains(ReferenceGuard))
                {
                    var reference = val.Index - match.Index;
                    return match.Value[..reference] + RedactValue(val.Value, marker) + match.Value[(reference + val.Length)..];
                }
                // Quotes are kept around the marker, but the spacing around the separator is
                // dropped, e.g. "password = 'abc'" becomes "password='" + marker + "'".
                if (match.Groups["dq"].Success) return $"{label}{sep}\"{marker}\"";
                if (match.Groups["sq"].Success) return $"{label}{sep}'{marker}'";
                return label + sep + marker;
            });

        // bearer tokens and bare vendor-prefixed tokens
        if (result.Length >= 27 && result.Contains("earer", StringComparison.OrdinalIgnoreCase))
            result = BearerTokenRegex().Replace(result, m => m.Groups["scheme"].Value + " " + marker);
        if (result.Length >= 15 && HasVendorTokenPrefix(result))
            result = VendorTokenRegex().Replace(result, marker);
        return result;
    }

    /// <summary>
    /// Prefilter only; "gh" occurs in many ordinary words, so a hit just lets the regex run.
    /// </summary>
    private static bool HasVendorTokenPrefix(string text) =>
        text.Contains("sk-", StringComparison.Ordinal) || text.Contains("gh", StringComparison.Ordinal) || text.Contains("xox", StringComparison.Ordinal)
        || text.Contains("AKIA", StringComparison.Ordinal) || text.Contains("pat-", StringComparison.Ordinal) || text.Contains("AIza", StringComparison.Ordinal);

    /// <summary>
    /// True when the property/argument name denotes a password/secret/token/API key. The
    /// keyword sits at the END of the name so the boundary is not required — the
    /// token at the end of the name (PasswordUser, pgPassword, ApiKey, AccessToken, forEgressToken) — with
    /// looks-like-token exclusions so a page, observation or cancellation token is untouched. Deliberately
    /// not limited to DB-ish property names so a non-SQL API secret is also redacted.
    /// </summary>
    public static bool IsCredentialProperty(string name)
    {
        // The name must end in a keyword. Separators are then removed and the name is lowercased.
        // Names ending in "token" pass unless they are one of the listed pagination, observation
        // or cancellation names. Other names must also match JsonPropertyCredentialRegex when
        // written as a property with a placeholder value, e.g. "pgPassword" yields
        // "\"pgPassword\": \"placeholder\"", which matches.
        if (!EndsWithCredentialKeyword(name)) return false;
        var n = Regex.Replace(name, @"[ _-]", "").ToLowerInvariant();
        if (n.EndsWith("token", StringComparison.Ordinal)) return n != "pagetoken" && n != "nextpagetoken" && n != "previouspagetoken" && n != "semanticpagetoken" && n != "observationtoken" && n != "cancellationtoken";
        return JsonPropertyCredentialRegex().IsMatch(JsonSerializer.Serialize(name) + ": \"placeholder\"");
    }

    /// <summary>
    /// Three characters is the length of the shortest keywords, "pwd" and "api"; all comparisons
    /// ignore case.
    /// </summary>
    private static bool EndsWithCredentialKeyword(string name) =>
        !string.IsNullOrEmpty(name) && name.Length >= 3 &&
        (name.EndsWith("password", StringComparison.OrdinalIgnoreCase) || name.EndsWith("passwd", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith("pwd", StringComparison.OrdinalIgnoreCase) || name.EndsWith("secret", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith("token", StringComparison.OrdinalIgnoreCase) || name.EndsWith("apikey", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith("api_key", StringComparison.OrdinalIgnoreCase) || name.EndsWith("api-key", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith("api key", StringComparison.OrdinalIgnoreCase) || name.EndsWith("api", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Given an argv array, return the VALUES of credential-named flags (password/secret/
    /// token/api_key/...), both "--name value" and "--name=value". One general shell-exec pass
    /// rather than per-database handlers, so any CLI (SQLCMD -P, psql --password, node --token, ...)
    /// is caught.
    /// </summary>
    public static IReadOnlyList<string> CredentialArgumentValues(IReadOnlyList<string> arguments)
    {
        // Only arguments starting with '-' or '/' are flags. The leading dashes and slashes are
        // stripped, and the name ends at the first '=' or ':'. A name with characters other than
        // ASCII letters, digits, '-' and '_' is skipped, so "/usr/bin" is not read as a flag.
        var found = new List<string>();
        for (var i = 0; i < arguments.Count; i++)
        {
            var a = arguments[i];
            if (!a.StartsWith('-') && !a.StartsWith('/')) continue;
            var name = a.TrimStart('-', '/');
            var eq = name.IndexOfAny(['=', ':']);
            var bare = eq < 0 ? name : name[..eq];
            if (bare.Length == 0) continue;
            if (!bare.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_')) continue;
            if (!IsCredentialProperty(bare) && bare != "P") continue;
            // The inline value after '=' or ':' is used when present. Otherwise the next argument
            // is taken and consumed so it is not read as a flag; a credential flag in last place
            // yields "". For example, "-P abc" yields "abc".
            var inline = eq >= 0 ? name[(eq + 1)..] : i + 1 < arguments.Count ? arguments[++i] : "";
            // A value made only of secret references, such as --password={{secret:db}}, is not
            // reported.
            if (!string.IsNullOrWhiteSpace(BlankSecretReferences(inline))) found.Add(inline);
        }
        return found;
    }

    /// <summary>
    /// Returns false, leaving the text to the pattern passes, unless the text starts (after
    /// whitespace) with a quote, bracket or brace and parses as JSON. When it does, result is
    /// replaced by the rewritten document only if some string changed, so unchanged JSON keeps its
    /// original formatting.
    /// </summary>
    private static bool TryScrubJson(string text, string marker, int depth, out string result)
    {
        result = text;
        var first = text.AsSpan().TrimStart();
        if (first.IsEmpty || first[0] is not ('"' or '[' or '{')) return false;
        JsonDocument document;
        try { document = JsonDocument.Parse(text); }
        catch (JsonException) { return false; }
        using (document)
        using (var stream = new MemoryStream())
        {
            var changed = false;
            using (var writer = new Utf8JsonWriter(stream))
                WriteScrubbedJson(document.RootElement, null, marker, depth, ref changed, writer);
            if (changed) result = System.Text.Encoding.UTF8.GetString(stream.ToArray());
        }
        return true;
    }

    /// <summary>
    /// Walks the tree depth-first, copying objects, arrays and property names. Each string value
    /// gets its parent property name; array items get none.
    /// </summary>
    private static void WriteScrubbedJson(
        JsonElement node,
        string? property,
        string marker,
        int depth,
        ref bool changed,
        Utf8JsonWriter writer)
    {
        if (node.ValueKind == JsonValueKind.Object)
        {
            writer.WriteStartObject();
            foreach (var child in node.EnumerateObject())
            {
                writer.WritePropertyName(child.Name);
                WriteScrubbedJson(child.Value, child.Name, marker, depth, ref changed, writer);
            }
            writer.WriteEndObject();
            return;
        }
        if (node.ValueKind == JsonValueKind.Array)
        {
            writer.WriteStartArray();
            foreach (var child in node.EnumerateArray())
                WriteScrubbedJson(child, null, marker, depth, ref changed, writer);
            writer.WriteEndArray();
            return;
        }
        if (node.ValueKind == JsonValueKind.String)
        {
            var original = node.GetString()!;
            // A non-empty string under a credential-named property, containing no "://", is masked
            // through RedactPropertyValue. Every other string goes back through ScrubCore one
            // level deeper, so a string holding JSON or key=value text is scrubbed too.
            var scrubbed = property is not null && IsCredentialProperty(property)
                && original.Length > 0
                && !original.Contains("://", StringComparison.Ordinal)
                    ? RedactPropertyValue(original, marker)
                    : ScrubCore(original, marker, depth + 1);
            changed |= !ReferenceEquals(scrubbed, original) && scrubbed != original;
            writer.WriteStringValue(scrubbed);
            return;
        }
        // Numbers, booleans and null are copied unchanged.
        node.WriteTo(writer);
    }

    /// <summary>
    /// The contiguous credit-card candidate runs: digits joined by spaces or hyphens
    /// ("4111 1111 1111 1111", "4111-1111-1111-1111"); the Luhn check decides which runs count.
    /// </summary>
    private static readonly Regex CreditCard = new(@"\b(?:\d[ -]*?){13,19}\b", RegexOptions.Compiled);
    /// <summary>
    /// Matches the 3-2-4 digit shape only, with no further check of the digits.
    /// </summary>
    private static readonly Regex Ssn = new(@"\b\d{3}-\d{2}-\d{4}\b", RegexOptions.Compiled);

    /// <summary>
    /// Named DETECTION for blocking surfaces — handoff purpose / target-task / payload content,
    /// define payload, record/page input, completion payload — which REFUSE when a high-confidence
    /// value is present (target-side upper surfaces REDACT instead, on the user-wins precedence:
    /// never overwrite the user). Explicit {{secret:...}} references are a sanctioned
    /// local value path, not detectable material. Tightened to avoid false positives in routine
    /// authored text: generic "token"/"key"/"api"/"auth" words alone do NOT trigger — only a
    /// credential-named assignment, a vendor-prefixed bare token, a bearer token, or a VALID-LUHN
    /// card / a 3-2-4 SSN does.
    /// </summary>
    public static string? Describe(string? value)
    {
        // Checks run in order, and the first hit names the category. Blanking works on a copy, and
        // original is kept so AssignsSecretReference can read the operand at the same offset.
        if (string.IsNullOrEmpty(value)) return null;
        var original = value;
        value = BlankSecretReferences(value);
        // A digit run counts only if it passes the Luhn check, so an arbitrary long number is not
        // reported.
        if (CreditCard.Matches(value).Any(run => PassesLuhn(run.Value))) return "payment card number";
        if (Ssn.IsMatch(value)) return "SSN";
        // A credential label followed by ':' or '=' is reported unless its operand is purely a
        // reference: "token: {{secret:gh}}" is not reported, but "token: abc" is.
        if (VendorTokenRegex().IsMatch(value) || BearerTokenRegex().IsMatch(value) || PemPrivateKeyRegex().IsMatch(value)
            || CredentialAssignmentPrefixRegex().Matches(value)
                .Any(m => !AssignsSecretReference(original, m.Index + m.Length))) return "API key or password";
        return null;
    }

    [GeneratedRegex(@"\b(?:password|passwd|pwd|secret|api[ _-]?key|access[ _-]?key|client[ _-]?secret|token)\b[""']?\s*[:=]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CredentialAssignmentPrefixRegex();

    /// <summary>
    /// Starting from the rightmost digit, every second digit is doubled, and 9 is subtracted when
    /// the result is above 9; the sum must be a multiple of 10. For 4111 1111 1111 1111 the sum is
    /// 8 + 14 + 8 = 30, so it passes.
    /// </summary>
    private static bool PassesLuhn(string input)
    {
        // gaps (space or hyphen) are layout, not digits: "4111 1111 1111 1111" passes like the hyphenated form
        var digits = input.Where(char.IsAsciiDigit).Select(c => c - '0').ToArray();
        // The length is checked again after spaces and hyphens are dropped, since the regex run
        // can include gaps.
        if (digits.Length is < 13 or > 19) return false;
        var sum = 0; var alternate = false;
        for (var i = digits.Length - 1; i >= 0; i--)
        {
            var d = digits[i];
            if (alternate) { d *= 2; if (d > 9) d -= 9; }
            sum += d; alternate = !alternate;
        }
        return sum % 10 == 0;
    }
}
