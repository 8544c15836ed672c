using SydeTor.Services.Scripting;

namespace SydeTor.Services.Adapters;

/// <summary>
/// Ambient globals exposed to code-kind service scripts — the web surface (<c>web</c>)
/// plus the typed <c>input</c> the caller passed.
/// </summary>
public sealed class ServiceCodeGlobals
{
    /// <summary>Web interop available to the script.</summary>
    public ScriptWeb? Web { get; init; }

    /// <summary>The invocation input (the caller's named args) — the script's parameters.</summary>
    public Dictionary<string, object?> Input { get; init; } = new();
}
