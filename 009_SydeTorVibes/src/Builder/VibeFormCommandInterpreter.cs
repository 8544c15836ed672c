using System.Text.Json;
using System.Text.Json.Serialization;
using SydeTor.Vibes.Models;

namespace SydeTor.Vibes.Builder;

/// <summary>
/// Form-builder natural-language UI ops: interprets a typed request (e.g. "make this field half
/// as wide") into operations on the app's schema.
/// </summary>
public interface IVibeFormCommandInterpreter
{
    /// <summary>
    /// Interprets the command against the given schema and returns the resulting operations as a
    /// result object.
    /// </summary>
    Task<VibeFormCommandResult> InterpretAsync(string command, VibeAppSchema schema,
        CancellationToken ct = default);
}

/// <summary>
/// Member values are explicit, so reordering members keeps existing integer values, but renumbering
/// changes what stored or serialized numbers mean.
/// </summary>
public enum VibeFormOpKind
{
    Move = 0,
    SetWidth = 1,
    Rename = 2,
    AddField = 3,
    RemoveField = 4,
    SetType = 5,
    SetRequired = 6,
    SetDisplayCode = 7,
}
