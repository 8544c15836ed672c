/*
 * Records whether a local Ollama model passed a tool-call probe, and converts that outcome into a
 * user-facing model test paired with its probe key.
 */
namespace SydeTor.LlmRouting.LocalRuntime;

public enum OllamaToolProbeVerdict
{
    Failed,
    Passed
}

public sealed record OllamaToolProbeResult(
    OllamaToolProbeVerdict Verdict,
    DateTimeOffset CompletedUtc,
    TimeSpan Duration)
{
    /// <summary>
    /// Only Passed gives a successful test; Failed gives an unsuccessful one with retry advice, and
    /// both keep the probe's duration.
    /// </summary>
    public OllamaModelTest AsModelTest() => Verdict == OllamaToolProbeVerdict.Passed
        ? new OllamaModelTest(true,
            "Passed a real local tool-call test. Coding quality still depends on the task.",
            Duration)
        : new OllamaModelTest(false,
            "The model did not return the requested tool call. Try another model or update Ollama.",
            Duration);
}

public sealed record OllamaToolProbeEvidence(
    OllamaToolProbeKey Key,
    OllamaToolProbeResult Result);
