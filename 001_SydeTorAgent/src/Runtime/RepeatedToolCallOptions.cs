namespace SydeTor.Agent.Runtime;

/// <summary>
/// Options of <see cref="AgentRepeatedToolCallGuard"/>.
/// </summary>
public sealed class RepeatedToolCallOptions
{
    /// <summary>
    /// Identical calls allowed before the guard redirects; the guard never uses less than two.
    /// </summary>
    public int RepeatedCallLimit { get; set; } = 3;
}
