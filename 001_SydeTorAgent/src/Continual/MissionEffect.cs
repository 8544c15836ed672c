using System;

namespace SydeTor.Agent.Continual;

/// <summary>
/// Approved effect scope. Names do not authorize actions by themselves.
/// </summary>
[Flags]
public enum MissionEffect
{
    None = 0,
    /// <summary>
    /// Each effect owns one bit, so a scope is an OR of effects. All nine set make 511.
    /// </summary>
    Inspect = 1 << 0,
    Modify = 1 << 1,
    Remove = 1 << 2,
    Execute = 1 << 3,
    Install = 1 << 4,
    Send = 1 << 5,
    Deploy = 1 << 6,
    Financial = 1 << 7,
    DestroyProductionData = 1 << 8,
}
