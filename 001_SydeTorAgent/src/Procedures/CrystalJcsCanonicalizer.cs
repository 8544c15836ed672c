/*
 * Turns JSON trees into one fixed text form and hashes that text with SHA-256, so structurally
 * equal inputs always give the same lowercase hex digest. The Serialize overloads walk a JsonNode
 * or JsonElement recursively through WriteNode, WriteJsonValue and WriteElement. Those methods
 * sort object keys ordinally, keep array order, and pass strings to WriteString and numbers to
 * plain integer text or FormatEs6Number. Each Compute…Fingerprint method builds a small JSON array
 * or object from its inputs, first normalising order, duplicates and nulls, then passes it to
 * Sha256HexLower. Sha256HexLower encodes the text with StrictUtf8 before hashing. No state is
 * shared between calls except that read-only encoder.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SydeTor.Agent.Procedures;

/// <summary>
/// RFC 8785 canonical JSON encoder for Crystal binding tuples.
///
/// Canonical JSON rules (RFC 8785):
///   • UTF-8 encoding, no BOM (verified via <see cref="StrictUtf8"/>).
///   • Keys sorted by UTF-16 code-unit order (<see cref="StringComparer.Ordinal"/>).
///   • No insignificant whitespace.
///   • Numbers use the ECMAScript <c>Number.prototype.toString()</c> algorithm,
///     reimplemented in <see cref="FormatEs6Number(StringBuilder, double)"/>;
///     integers up to <c>±(2^53−1)</c> are emitted as their exact decimal form.
///   • Strings use standard JSON escapes with U+00 to U+001F as four-hex-digit
///     lowercase <c>\u00xx</c>; forward slashes NOT escaped.
///   • Arrays in given order; objects sorted by key.
/// </summary>
public static class CrystalJcsCanonicalizer
{
    /// <summary>
    /// This is the boundary between exact integer text and double formatting in WriteElement and
    /// WriteNumberValue; integers inside plus or minus this value print their own digits.
    /// </summary>
    private const long MaxSafeInteger = 9007199254740991L; // 2^53 − 1

    /// <summary>
    /// <paramref name="node"/> to canonical JSON text.
    /// Accepts <see cref="JsonObject"/>, <see cref="JsonArray"/>, or
    /// <see cref="JsonValue"/>.
    /// </summary>
    public static string Serialize(JsonNode node)
    {
        StringBuilder sb = new();
        WriteNode(sb, node);
        return sb.ToString();
    }

    /// <summary>
    /// <paramref name="element"/> to canonical JSON text. Useful for
    /// fingerprinting raw <see cref="JsonElement"/> parameters without first
    /// round-tripping through <see cref="JsonNode"/>.
    /// </summary>
    public static string Serialize(JsonElement element)
    {
        StringBuilder sb = new();
        // Unlike the JsonNode path, this walk throws ArgumentException when a parsed object
        // carries the same property name twice.
        WriteElement(sb, element);
        return sb.ToString();
    }

    /// <summary>
    /// Lower-case hex SHA-256 over the canonical-JSON byte stream of
    /// <paramref name="node"/>. 64 chars (no <c>sha256:</c> prefix).
    /// </summary>
    public static string Sha256HexLower(JsonNode node)
        => Sha256HexLower(Serialize(node));

    /// <summary>
    /// Lower-case hex SHA-256 over the UTF-8 byte encoding of
    /// <paramref name="text"/>. Validates strict UTF-8 input encoding (rejects
    /// invalid surrogate pairs / lone surrogates with
    /// <see cref="ArgumentException"/>).
    /// </summary>
    public static string Sha256HexLower(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Encoding with StrictUtf8 throws on a lone surrogate instead of substituting a
        // replacement character, so malformed text never produces the same bytes as valid text.
        byte[] bytes = StrictUtf8.GetBytes(text);
        byte[] digest = SHA256.HashData(bytes);
        // A 32-byte digest becomes exactly 64 lowercase hex characters.
        return Convert.ToHexStringLower(digest);
    }

    /// <summary>
    /// Compute the <c>toolFingerprint</c>. Accepts ANY collection of
    /// <see cref="CrystalToolDescriptor"/> — tolerates caller-relative orderings
    /// by sorting by <see cref="CrystalToolDescriptor.ToolId"/> in UTF-16
    /// code-unit order. Tolerates duplicate entries by keeping the first one per
    /// <c>toolId</c> before sorting.
    /// </summary>
    public static string ComputeToolFingerprint(IEnumerable<CrystalToolDescriptor> referencedTools)
    {
        ArgumentNullException.ThrowIfNull(referencedTools);

        // Ordinal comparison matches the sort below, so toolIds that differ only in case, such as
        // Read and read, stay separate entries; a descriptor with a null ToolId makes the
        // dictionary throw.
        Dictionary<string, CrystalToolDescriptor> dedup = new(StringComparer.Ordinal);
        foreach (CrystalToolDescriptor t in referencedTools)
        {
            // Null entries are skipped rather than rejected, so the list [a, null, a] fingerprints
            // the same as [a].
            if (t is null) continue;
            // Keep first occurrence per toolId.
            dedup.TryAdd(t.ToolId, t);
        }

        JsonArray arr = new();
        // Sorting after deduplication makes the hash independent of input order, so tools given as
        // [b, a] and [a, b] produce the same array.
        foreach (CrystalToolDescriptor t in dedup.Values.OrderBy(d => d.ToolId, StringComparer.Ordinal))
        {
            // Key order written here does not matter because the serializer sorts keys. The schema
            // is deep-cloned because a JsonNode can belong to only one parent. A missing schema
            // becomes {} and a missing implementation fingerprint becomes the empty string, so
            // null and empty values hash alike.
            arr.Add(new JsonObject
            {
                ["toolId"] = t.ToolId,
                ["sideEffect"] = CrystalWireNames.ToWire(t.SideEffect),
                ["inputSchema"] = t.InputSchema?.DeepClone() ?? new JsonObject(),
                ["implementationFingerprint"] = t.ImplementationFingerprint ?? string.Empty,
            });
        }
        // An empty or all-null input still hashes, giving the digest of the text [].
        return Sha256HexLower(arr);
    }

    /// <summary>
    /// Compute the <c>bindingFingerprint</c>. <paramref name="mode"/> is
    /// serialized via <see cref="CrystalWireNames.ToWire(CrystalMode)"/>, NOT
    /// <see cref="Enum.ToString()"/>.
    /// </summary>
    public static string ComputeBindingFingerprint(
        string verifierId, string scopeId, string slug, CrystalMode mode)
    {
        // Blank identifiers are rejected up front with ArgumentException, so every binding
        // fingerprint covers three non-blank strings.
        ArgumentException.ThrowIfNullOrWhiteSpace(verifierId);
        ArgumentException.ThrowIfNullOrWhiteSpace(scopeId);
        ArgumentException.ThrowIfNullOrWhiteSpace(slug);

        // The fixed specVersion literal is part of the hashed envelope, so changing it changes
        // every binding fingerprint even when the other four values stay the same.
        JsonObject envelope = new()
        {
            ["specVersion"] = "crystal/0.1",
            ["verifierId"] = verifierId,
            ["scopeId"] = scopeId,
            ["slug"] = slug,
            ["mode"] = CrystalWireNames.ToWire(mode),
        };
        return Sha256HexLower(envelope);
    }

    /// <summary>
    /// Compute the <c>preconditionsFingerprint</c> over the evaluated
    /// baselines, kept in the given order.
    /// </summary>
    public static string ComputePreconditionsFingerprint(
        IReadOnlyList<JsonObject> evaluatedBaselines)
    {
        ArgumentNullException.ThrowIfNull(evaluatedBaselines);

        // Baselines are cloned into a fresh array in list order, so swapping two baselines changes
        // the fingerprint; cloning leaves the caller's objects attached to their current parents.
        // An empty list hashes as [].
        JsonArray arr = new();
        foreach (JsonObject b in evaluatedBaselines)
        {
            arr.Add(b.DeepClone());
        }
        return Sha256HexLower(arr);
    }

    /// <summary>
    /// Compute the <c>safetyFingerprint</c>. The
    /// <paramref name="allowedSideEffects"/> list is sorted by UTF-16 code-unit
    /// order before serialization so the caller-visible order is irrelevant.
    /// </summary>
    public static string ComputeSafetyFingerprint(
        IReadOnlyList<CrystalSideEffect> allowedSideEffects,
        bool requireConfirmation,
        string policyVersion)
    {
        ArgumentNullException.ThrowIfNull(allowedSideEffects);

        JsonArray sorted = new();
        // Side effects are converted to wire names, then deduplicated and sorted ordinally, so [b,
        // a, a] and [a, b] yield the same array.
        foreach (string s in allowedSideEffects.Select(CrystalWireNames.ToWire)
                                              .Distinct(StringComparer.Ordinal)
                                              .OrderBy(s => s, StringComparer.Ordinal))
        {
            sorted.Add(s);
        }

        // A null policyVersion is written as the empty string, so null and an empty version hash
        // identically; requireConfirmation is written as a JSON true or false.
        JsonObject envelope = new()
        {
            ["allowedSideEffects"] = sorted,
            ["requireConfirmation"] = requireConfirmation,
            ["policyVersion"] = policyVersion ?? string.Empty,
        };
        return Sha256HexLower(envelope);
    }

    /// <summary>
    /// Test helper: deep-equality using the canonical-byte representation. Two
    /// JSON values are equivalent iff their canonical encoding is byte-equal.
    /// </summary>
    public static bool CanonicalEquals(JsonNode left, JsonNode right)
        => string.Equals(Serialize(left), Serialize(right), StringComparison.Ordinal);

    // === INTERNAL ============================================================

    private static readonly UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    // === INTERNAL ============================================================

    private static void WriteNode(StringBuilder sb, JsonNode? node)
    {
        // A null child, as held by a JsonObject property or JsonArray slot set to null, is written
        // as the literal null.
        if (node is null)
        {
            sb.Append("null");
            return;
        }

        switch (node)
        {
            case JsonObject obj:
                sb.Append('{');
                bool first = true;
                // Keys sort by ordinal UTF-16 code units rather than culture, so "B" (0x42) sorts
                // before "a" (0x61). Commas go only between entries, never before the first or
                // after the last.
                foreach (KeyValuePair<string, JsonNode?> kv in obj.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteString(sb, kv.Key);
                    sb.Append(':');
                    WriteNode(sb, kv.Value);
                }
                sb.Append('}');
                break;

            // Arrays keep their element order; only object keys are reordered.
            case JsonArray arr:
                sb.Append('[');
                for (int i = 0; i < arr.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    WriteNode(sb, arr[i]);
                }
                sb.Append(']');
                break;

            case JsonValue val:
                WriteJsonValue(sb, val);
                break;

            default:
                throw new NotSupportedException(
                    $"Unsupported JsonNode type '{node.GetType().FullName}'.");
        }
    }

    /// <summary>
    /// Values backed by a parsed JsonElement go to WriteElement. Values built from CLR objects are
    /// dispatched by their reported kind. Either way, strings and numbers pass through the same
    /// WriteString and number rules, so a parsed 1.5 and a constructed 1.5 serialize identically.
    /// </summary>
    private static void WriteJsonValue(StringBuilder sb, JsonValue val)
    {
        // Fast path: the value is backed by a JsonElement.
        if (val.TryGetValue(out JsonElement element))
        {
            WriteElement(sb, element);
            return;
        }

        // Undefined is treated like null so that an absent value still produces valid JSON text.
        JsonValueKind kind = val.GetValueKind();
        switch (kind)
        {
            case JsonValueKind.Null:
            case JsonValueKind.Undefined:
                sb.Append("null");
                break;
            case JsonValueKind.True:
                sb.Append("true");
                break;
            case JsonValueKind.False:
                sb.Append("false");
                break;
            case JsonValueKind.String:
                if (val.TryGetValue(out string? str))
                {
                    WriteString(sb, str);
                }
                else
                {
                    // Values such as dates, Guids or chars report String but are stored as other
                    // CLR types, so their JSON text is parsed back to obtain the string.
                    using (JsonDocument parsed = JsonDocument.Parse(
                        val.ToJsonString(), new JsonDocumentOptions { AllowTrailingCommas = false }))
                    {
                        WriteElement(sb, parsed.RootElement);
                    }
                }
                break;
            case JsonValueKind.Number:
                WriteNumberValue(sb, val);
                break;
            default:
                // Defensive fallback: serialize through JsonDocument for any
                // other JsonValueKind.
                using (JsonDocument parsed = JsonDocument.Parse(
                    val.ToJsonString(), new JsonDocumentOptions { AllowTrailingCommas = false }))
                {
                    WriteElement(sb, parsed.RootElement);
                }
                break;
        }
    }

    /// <summary>
    /// Recursively writes a parsed JsonElement in canonical form; both Serialize(JsonElement) and
    /// JsonNode values that wrap an element end up here.
    /// </summary>
    private static void WriteElement(StringBuilder sb, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Null:
            case JsonValueKind.Undefined:
                sb.Append("null");
                break;
            case JsonValueKind.True:
                sb.Append("true");
                break;
            case JsonValueKind.False:
                sb.Append("false");
                break;
            case JsonValueKind.String:
                WriteString(sb, element.GetString()!);
                break;
            case JsonValueKind.Number:
                // Integers that fit a long and lie within MaxSafeInteger keep their exact digits.
                // Anything else, such as 1.5, 1e3 or an integer too large for a long, is read as a
                // double and formatted, so 1e3 becomes 1000.
                if (element.TryGetInt64(out long l) &&
                    l >= -MaxSafeInteger && l <= MaxSafeInteger)
                {
                    sb.Append(l.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    FormatEs6Number(sb, element.GetDouble());
                }
                break;
            case JsonValueKind.Object:
                sb.Append('{');
                // Duplicate names are checked before sorting, so a document such as {"a":1,"a":2}
                // throws instead of silently keeping one value, since either choice would change
                // the hash.
                HashSet<string> seenObjectNames = new(StringComparer.Ordinal);
                List<JsonProperty> rows = new();
                foreach (JsonProperty e in element.EnumerateObject())
                {
                    if (!seenObjectNames.Add(e.Name))
                    {
                        throw new ArgumentException(
                            "RFC 8785 JCS forbids duplicate JSON object property '" + e.Name + "'.",
                            nameof(element));
                    }
                    rows.Add(e);
                }
                // Properties are collected first and then sorted ordinally, matching the key order
                // WriteNode uses for JsonObject.
                rows.Sort((a, b) => StringComparer.Ordinal.Compare(a.Name, b.Name));
                for (int i = 0; i < rows.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    WriteString(sb, rows[i].Name);
                    sb.Append(':');
                    WriteElement(sb, rows[i].Value);
                }
                sb.Append('}');
                break;
            case JsonValueKind.Array:
                sb.Append('[');
                bool first = true;
                foreach (JsonElement item in element.EnumerateArray())
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteElement(sb, item);
                }
                sb.Append(']');
                break;
        }
    }

    /// <summary>
    /// Tries the CLR numeric types one at a time and stops at the first one that TryGetValue
    /// accepts; the narrow integer types print exact decimal text because all their values fit
    /// within the safe range.
    /// </summary>
    private static void WriteNumberValue(StringBuilder sb, JsonValue val)
    {
        // Try each integer and floating point type.
        if (val.TryGetValue(out int i32))
        {
            sb.Append(i32.ToString(CultureInfo.InvariantCulture));
            return;
        }
        if (val.TryGetValue(out long i64))
        {
            // A long beyond the safe range is converted to double before formatting, so it prints
            // as the nearest double; for example, 9007199254740993 prints as 9007199254740992.
            if (i64 >= -MaxSafeInteger && i64 <= MaxSafeInteger)
            {
                sb.Append(i64.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                FormatEs6Number(sb, i64);
            }
            return;
        }
        if (val.TryGetValue(out uint u32))
        {
            sb.Append(u32.ToString(CultureInfo.InvariantCulture));
            return;
        }
        if (val.TryGetValue(out ulong u64))
        {
            // The unsigned value needs only an upper bound check.
            if (u64 <= MaxSafeInteger)
            {
                sb.Append(u64.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                FormatEs6Number(sb, u64);
            }
            return;
        }
        if (val.TryGetValue(out short i16))
        {
            sb.Append(i16.ToString(CultureInfo.InvariantCulture));
            return;
        }
        if (val.TryGetValue(out ushort u16))
        {
            sb.Append(u16.ToString(CultureInfo.InvariantCulture));
            return;
        }
        if (val.TryGetValue(out byte b))
        {
            sb.Append(b.ToString(CultureInfo.InvariantCulture));
            return;
        }
        if (val.TryGetValue(out sbyte sb8))
        {
            sb.Append(sb8.ToString(CultureInfo.InvariantCulture));
            return;
        }
        if (val.TryGetValue(out double d64))
        {
            FormatEs6Number(sb, d64);
            return;
        }
        if (val.TryGetValue(out float f32))
        {
            // NaN and Infinity are rejected here with the same message FormatEs6Number gives.
            if (float.IsNaN(f32) || float.IsInfinity(f32))
            {
                throw new ArgumentException(
                    "RFC 8785 JCS forbids NaN and Infinity JSON numbers.", nameof(val));
            }
            // The float is first printed as its own shortest text and then reparsed as a double,
            // so 0.1f emits 0.1 rather than the widened double's 0.10000000149011612.
            FormatEs6Number(sb, double.Parse(f32.ToString("G", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture));
            return;
        }
        if (val.TryGetValue(out decimal d))
        {
            // A decimal is converted to the nearest double, so digits beyond double precision are
            // dropped before formatting.
            FormatEs6Number(sb, (double)d);
            return;
        }

        // Final defensive fallback: re-parse the raw JSON via JsonElement path.
        using (JsonDocument parsed = JsonDocument.Parse(
            val.ToJsonString(), new JsonDocumentOptions { AllowTrailingCommas = false }))
        {
            WriteElement(sb, parsed.RootElement);
        }
    }

    /// <summary>
    /// Takes .NET's shortest round-trip "G" text and rebuilds it in ECMAScript style. The mantissa
    /// digits are stripped of the point and of leading and trailing zeros, and n is computed so
    /// that the value equals 0.digits × 10^n. The value of n then picks integer, fixed decimal,
    /// leading-zero fraction or exponent layout.
    /// </summary>
    internal static void FormatEs6Number(StringBuilder sb, double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentException(
                "RFC 8785 JCS forbids NaN and Infinity JSON numbers.", nameof(value));
        }

        // Both 0.0 and -0.0 compare equal to zero here, so negative zero is written as 0 with no
        // sign.
        if (value == 0d)
        {
            sb.Append('0');
            return;
        }

        // The sign is written once and the rest of the method works on the magnitude, so the
        // layout rules below never see a minus sign.
        if (value < 0d)
        {
            sb.Append('-');
            value = -value;
        }

        // For 1E-07 the text splits into mantissa 1 and baseExponent -7; for 123.45 there is no
        // exponent and baseExponent stays 0.
        string shortest = value.ToString("G", CultureInfo.InvariantCulture);
        int exponentIndex = shortest.IndexOfAny(['E', 'e']);
        string mantissaText = exponentIndex >= 0 ? shortest[..exponentIndex] : shortest;
        int baseExponent = exponentIndex >= 0
            ? int.Parse(shortest[(exponentIndex + 1)..], CultureInfo.InvariantCulture)
            : 0;

        int dotIndex = mantissaText.IndexOf('.');
        string digits;
        int fraction;
        if (dotIndex >= 0)
        {
            // For 123.45, digits becomes 12345 and fraction becomes 2, the count of digits after
            // the point.
            digits = mantissaText[..dotIndex] + mantissaText[(dotIndex + 1)..];
            fraction = mantissaText.Length - dotIndex - 1;
        }
        else
        {
            digits = mantissaText;
            fraction = 0;
        }

        // Leading zeros appear for values like 0.001, whose digits are 0001; dropping them is safe
        // because n below counts only the significant digits.
        int leadingZeros = 0;
        while (leadingZeros < digits.Length && digits[leadingZeros] == '0')
        {
            leadingZeros++;
        }

        // Trailing zeros are cut from the significant digits but added back into n, so 100 becomes
        // digits 1 with trailingZeros 2; the loop stops at leadingZeros, and a nonzero value
        // always leaves at least one digit.
        int trailingEnd = digits.Length - 1;
        while (trailingEnd >= leadingZeros && digits[trailingEnd] == '0')
        {
            trailingEnd--;
        }

        int trailingZeros = digits.Length - 1 - trailingEnd;
        string cleanDigits = digits[leadingZeros..(trailingEnd + 1)];
        int cleanLength = cleanDigits.Length;
        // n is where the decimal point sits relative to the first significant digit. For example,
        // 123.45 gives 0 − 2 + 0 + 5 = 3, 100 gives 0 − 0 + 2 + 1 = 3, 0.001 gives 0 − 3 + 0 + 1 =
        // −2, and 1E-07 gives −7 + 1 = −6.
        int n = baseExponent - fraction + trailingZeros + cleanLength;

        // Whole numbers of up to 21 digits are written out with padding zeros, so 100 prints 1
        // followed by two zeros; 1E+21 has n = 22 and falls through to exponent form.
        if (cleanLength <= n && n <= 21)
        {
            sb.Append(cleanDigits);
            sb.Append('0', n - cleanLength);
            return;
        }

        // Here the point falls inside the digits, so 123.45 with n = 3 splits into 123 and 45.
        if (0 < n && n <= 21)
        {
            sb.Append(cleanDigits, 0, n);
            sb.Append('.');
            sb.Append(cleanDigits, n, cleanLength - n);
            return;
        }

        // Small fractions with n down to −5 get zeros after "0.", so 0.001 with n = −2 prints 0.00
        // followed by 1; 1E-07 with n = −6 goes on to exponent form.
        if (-6 < n && n <= 0)
        {
            sb.Append("0.");
            sb.Append('0', -n);
            sb.Append(cleanDigits);
            return;
        }

        // Exponent form puts one digit before the point, so the exponent is n − 1. For example,
        // 1E+21 prints 1e+21 and 1.5E-07 prints 1.5e-7, always with an explicit sign.
        int exponent = n - 1;
        if (cleanLength == 1)
        {
            sb.Append(cleanDigits);
        }
        else
        {
            sb.Append(cleanDigits[0]);
            sb.Append('.');
            sb.Append(cleanDigits, 1, cleanLength - 1);
        }

        sb.Append('e');
        sb.Append(exponent < 0 ? '-' : '+');
        sb.Append(Math.Abs(exponent).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Escapes the quote, the backslash and control characters below U+0020; every other character,
    /// including non-ASCII text and forward slashes, is copied unchanged.
    /// </summary>
    private static void WriteString(StringBuilder sb, string value)
    {
        sb.Append('"');
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            // A high surrogate is valid only when a low surrogate follows it directly; the pair is
            // copied as-is and i skips past the low half, so an emoji passes through unescaped.
            if (char.IsHighSurrogate(c))
            {
                if (i + 1 >= value.Length || !char.IsLowSurrogate(value[i + 1]))
                {
                    throw new ArgumentException(
                        "RFC 8785 JCS forbids unpaired UTF-16 surrogates.", nameof(value));
                }

                sb.Append(c);
                sb.Append(value[++i]);
                continue;
            }

            // A low surrogate reaching this point had no high surrogate before it, so it is
            // rejected.
            if (char.IsLowSurrogate(c))
            {
                throw new ArgumentException(
                    "RFC 8785 JCS forbids unpaired UTF-16 surrogates.", nameof(value));
            }

            switch (c)
            {
                case '"':
                    sb.Append("\\\"");
                    break;
                case '\\':
                    sb.Append("\\\\");
                    break;
                case '\b':
                    sb.Append("\\b");
                    break;
                case '\f':
                    sb.Append("\\f");
                    break;
                case '\n':
                    sb.Append("\\n");
                    break;
                case '\r':
                    sb.Append("\\r");
                    break;
                case '\t':
                    sb.Append("\\t");
                    break;
                case '\v':
                    // RFC 8785 only escapes \b \f \n \r \t; \u000b uses \u00xx.
                    sb.Append("\\u000b");
                    break;
                default:
                    if (c < 0x20)
                    {
                        sb.Append("\\u00");
                        sb.Append(((int)c).ToString("x2", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sb.Append(c);
                    }
                    break;
            }
        }
        sb.Append('"');
    }
}
