/*
 * Reads, checks and replaces values inside a System.Text.Json node tree using RFC 6901 pointer
 * strings. IsValid gates every other entry point. ParseSegments turns a pointer into unescaped
 * keys, and TryGet walks those keys through objects and arrays one level at a time. TrySet
 * rebuilds the parent's pointer with EscapeSegment, finds the parent through TryGet and then swaps
 * only a value that already exists. AreOverlapping compares pointer strings as text and never
 * touches a tree.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace SydeTor.Agent.Procedures;

/// <summary>
/// RFC 6901 JSON Pointer utility for validation, resolution, and targeted set operations.
/// Supports limited array index navigation.
/// </summary>
public static class CrystalJsonPointer
{
    /// <summary>
    /// Validates whether a string conforms to RFC 6901 syntax rules.
    /// Empty strings are considered valid only when allowEmpty is true.
    /// </summary>
    public static bool IsValid(string pointer, bool allowEmpty)
    {
        if (pointer == null) return false;
        if (pointer.Length == 0) return allowEmpty;
        if (pointer[0] != '/') return false;

        // After the leading slash only '~' is checked: each one must be followed by '0' or '1', so
        // "/a~2" and a trailing "/a~" are rejected. Any other character is allowed, and so is an
        // empty segment as in "//".
        for (int i = 1; i < pointer.Length; i++)
        {
            if (pointer[i] == '~')
            {
                i++;
                if (i >= pointer.Length || (pointer[i] != '0' && pointer[i] != '1'))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Splits a valid RFC 6901 pointer into unescaped path segments.
    /// Empty pointers return an empty array.
    /// </summary>
    public static string[] ParseSegments(string pointer)
    {
        if (!IsValid(pointer, allowEmpty: true))
        {
            throw new InvalidDataException($"Invalid RFC 6901 JSON Pointer: '{pointer}'.");
        }

        if (pointer.Length == 0)
        {
            return Array.Empty<string>();
        }

        // Splitting after the leading slash keeps empty segments, so "/" yields one empty key and
        // "/a/" yields "a" and an empty key.
        string[] parts = pointer.Substring(1).Split('/');
        for (int i = 0; i < parts.Length; i++)
        {
            // "~1" is decoded before "~0", so "~01" becomes the literal "~1"; the reverse order
            // would turn it into "/".
            parts[i] = parts[i]
                .Replace("~1", "/", StringComparison.Ordinal)
                .Replace("~0", "~", StringComparison.Ordinal);
        }

        return parts;
    }

    /// <summary>
    /// Escapes a single JSON Pointer path segment.
    /// </summary>
    public static string EscapeSegment(string segment)
    {
        // '~' is escaped first so the "~1" produced for '/' is not escaped again; "a/b~" becomes
        // "a~1b~0".
        return segment
            .Replace("~", "~0", StringComparison.Ordinal)
            .Replace("/", "~1", StringComparison.Ordinal);
    }

    /// <summary>
    /// Resolves a pointer against a JsonNode tree.
    /// Traversal rules:
    /// - Objects: Key matches property name exactly.
    /// - Arrays: Segment must be a canonical index (no leading zeros, nonnegative) within bounds.
    /// - Scalars: Missing.
    /// </summary>
    public static bool TryGet(JsonNode root, string pointer, out JsonNode value)
    {
        value = null;
        if (!IsValid(pointer, allowEmpty: true))
        {
            return false;
        }

        if (pointer.Length == 0)
        {
            value = root;
            return true;
        }

        JsonNode current = root;
        string[] segments = ParseSegments(pointer);

        // A property holding JSON null makes current null. That null is returned when it is the
        // last segment, but any further segment falls to the scalar branch and fails.
        foreach (string segment in segments)
        {
            if (current is JsonObject obj)
            {
                if (!obj.TryGetPropertyValue(segment, out JsonNode nextNode))
                {
                    return false;
                }
                current = nextNode;
            }
            else if (current is JsonArray arr)
            {
                if (!TryParseArrayIndex(segment, arr.Count, out int index))
                {
                    return false;
                }
                current = arr[index];
            }
            else
            {
                return false;
            }
        }

        value = current;
        return true;
    }

    /// <summary>
    /// Returns true if the pointer target exists. The empty pointer always points to an existing root.
    /// </summary>
    public static bool TargetExists(JsonNode root, string pointer)
    {
        return TryGet(root, pointer, out _);
    }

    /// <summary>
    /// Replaces the exact value pointed to by the specified path.
    /// The empty pointer and missing targets are rejected.
    /// </summary>
    public static bool TrySet(ref JsonNode root, string pointer, JsonNode value)
    {
        if (!IsValid(pointer, allowEmpty: false))
        {
            return false;
        }

        string[] segments = ParseSegments(pointer);
        // Segments are re-escaped so keys containing '/' or '~' lead back to the same parent;
        // "/a~1b/c" gives parent "/a~1b" and final key "c".
        string parentPointer = segments.Length == 1
            ? string.Empty
            : "/" + string.Join('/', segments.Take(segments.Length - 1).Select(EscapeSegment));

        if (!TryGet(root, parentPointer, out JsonNode parent))
        {
            return false;
        }

        string finalSegment = segments[segments.Length - 1];

        // Only existing targets are replaced. A missing object key, an out-of-range index, "-" or
        // a scalar or null parent returns false, so nothing is ever added or appended.
        if (parent is JsonObject obj)
        {
            if (obj.ContainsKey(finalSegment))
            {
                obj[finalSegment] = value;
                return true;
            }
        }
        else if (parent is JsonArray arr)
        {
            if (TryParseArrayIndex(finalSegment, arr.Count, out int index))
            {
                arr[index] = value;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Evaluates whether two normalized pointer strings are equal or overlap
    /// at token boundaries (one path is a prefix of the other separated by '/').
    /// </summary>
    public static bool AreOverlapping(string a, string b)
    {
        if (string.Equals(a, b, StringComparison.Ordinal)) return true;
        if (a.Length == 0 || b.Length == 0) return true; // Root pointer overlaps everything

        // Appending '/' keeps matches on segment boundaries: "/a" overlaps "/a/b" but not "/ab".
        return b.StartsWith(a + "/", StringComparison.Ordinal) ||
               a.StartsWith(b + "/", StringComparison.Ordinal);
    }

    /// <summary>
    /// Accepts only plain decimal digits inside the array bounds. NumberStyles.None rejects signs
    /// and whitespace, and values past int range fail to parse. "01" is refused as non-canonical,
    /// while "0" is allowed.
    /// </summary>
    private static bool TryParseArrayIndex(string segment, int count, out int index)
    {
        index = -1;
        if (segment.Length == 0) return false;
        // Canonical index check: no leading zeros unless it is "0"
        if (segment.Length > 1 && segment[0] == '0') return false;
        if (!int.TryParse(segment, NumberStyles.None, CultureInfo.InvariantCulture, out index)) return false;
        return index >= 0 && index < count;
    }
}
