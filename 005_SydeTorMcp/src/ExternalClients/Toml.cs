namespace SydeTor.Mcp.ExternalClients;

/// <summary>
/// A value in the small subset of TOML configuration files. Values other than strings,
/// arrays and inline tables are kept as opaque raw scalar tokens.
/// </summary>
internal abstract record TomlValue
{
    /// <summary>
    /// Values are built only through the derived records below, never from this base type.
    /// </summary>
    protected TomlValue() { }
}

internal sealed record TomlString(string Value) : TomlValue;
internal sealed record TomlArray(IReadOnlyList<TomlValue> Items) : TomlValue;
internal sealed record TomlInlineTable(IReadOnlyList<TomlKeyValue> Entries) : TomlValue;
internal sealed record TomlScalar(string Raw) : TomlValue;
internal sealed record TomlKeyValue(IReadOnlyList<string> Key, TomlValue Value);
