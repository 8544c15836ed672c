namespace SydeTor.Scripting;

/// <summary>
/// The secret values a script run has been handed; <see cref="Redact"/> masks every one of them in a
/// text before it is shown to a script or a model.
/// </summary>
public sealed class ScriptSecretRegistry
{
    public const string Marker = "[redacted]";

    private readonly HashSet<string> _values = new(StringComparer.Ordinal);

    /// <summary>Adds a value to mask; blank values are ignored.</summary>
    public void Register(string value)
    {
        if (!string.IsNullOrWhiteSpace(value)) _values.Add(value);
    }

    /// <summary>The text with every registered value replaced by <see cref="Marker"/>, longest values first.</summary>
    public string Redact(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        foreach (var value in _values.OrderByDescending(v => v.Length))
            text = text.Replace(value, Marker, StringComparison.Ordinal);
        return text;
    }
}
