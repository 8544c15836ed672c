/*
 * Reads streamed text one character at a time to tell when structured output has closed its
 * outermost object or array. Append keeps string, escape and bracket-depth state across calls.
 * Only when depth returns to zero outside a string does it parse the whole accumulated text to
 * confirm completion. Once anything invalid is seen, every later call returns false.
 */
using System.Text;
using System.Text.Json;

namespace SydeTor.LlmRouting.Services;

/// <summary>
/// Non-fatal stream-boundary detector for structured output. Reports completion
/// once the accumulated text forms a complete top-level object or array; output
/// that does not begin with one is never reported as complete.
/// </summary>
internal sealed class StructuredJsonCompletion
{
    private bool _started;
    private bool _inString;
    private bool _escaped;
    private bool _invalid;
    private int _depth;

    public bool Append(string fragment, StringBuilder accumulated)
    {
        if (_invalid) return false;

        foreach (var ch in fragment)
        {
            if (!_started)
            {
                if (char.IsWhiteSpace(ch)) continue;
                if (ch is '{' or '[')
                {
                    _started = true;
                    _depth = 1;
                    continue;
                }

                _invalid = true;
                return false;
            }

            if (_inString)
            {
                if (_escaped) _escaped = false;
                else if (ch == '\\') _escaped = true;
                else if (ch == '"') _inString = false;
                continue;
            }

            // Depth zero after the start means the root has closed, and only trailing whitespace
            // may follow. For example, "{}x" marks the stream invalid.
            if (_depth == 0)
            {
                if (char.IsWhiteSpace(ch)) continue;
                _invalid = true;
                return false;
            }

            if (ch == '"') _inString = true;
            else if (ch is '{' or '[') _depth++;
            else if (ch is '}' or ']') _depth--;
        }

        if (!_started || _depth != 0 || _inString) return false;
        try
        {
            // Parsing the full text catches bracket kinds the counter does not match. For example,
            // "{]" brings depth to zero, then fails to parse and marks the detector invalid.
            using var document = JsonDocument.Parse(accumulated.ToString());
            return document.RootElement.ValueKind is
                JsonValueKind.Object or JsonValueKind.Array;
        }
        catch (JsonException)
        {
            _invalid = true;
            return false;
        }
    }
}
