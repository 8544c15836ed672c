#pragma warning restore SA1200

namespace SydeTor.Agent.Runtime;

/// <summary>
/// Gives access to the <see cref="CurrentTurnContext"/> of the running turn.
/// </summary>
public interface ICurrentTurnContextAccessor
{
    /// <summary>Gets or sets the current turn context; null when no turn is running.</summary>
    CurrentTurnContext? Current { get; set; }
}
