namespace SydeTor.LlmRouting.LocalRuntime;

/// <summary>The exact installed artifact a tool probe ran against: server, model and digest.</summary>
public sealed record OllamaToolProbeKey(string Endpoint, string Model, string Digest);
