using System.Net.Http;

namespace SydeTor.LlmRouting.Decisions;

/// <summary>Decision provider restricted to a local loopback endpoint.</summary>
public sealed class OllamaDecisionProvider(HttpClient http) : SystemOneDecisionProvider(http)
{
    public override string Name => "ollama";
    /// <summary>
    /// Switching LocalOnly makes the base checks require a loopback HTTP or HTTPS endpoint.
    /// </summary>
    protected override bool LocalOnly => true;
}
