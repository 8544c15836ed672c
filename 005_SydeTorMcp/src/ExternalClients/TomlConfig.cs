/*
 * Defines the value shapes a TOML reader yields: strings, arrays, inline tables of entries, and
 * scalars kept as raw text.
 */
namespace SydeTor.Mcp.ExternalClients;

internal abstract record TomlValue;
internal sealed record TomlString(string Value) : TomlValue;
internal sealed record TomlArray(IReadOnlyList<TomlValue> Items) : TomlValue;
internal sealed record TomlInlineTable(IReadOnlyList<TomlKeyValue> Entries) : TomlValue;
internal sealed record TomlScalar(string Raw) : TomlValue;
