namespace SydeTor.LlmRouting.Services;

/// <summary>What ILlmDebugLogger is handed for one model call: the request sent, the answer, or the failure.</summary>
public sealed record LlmDebugRequest(string Provider, string Model, string Body);

public sealed record LlmDebugResponse(string Provider, string Model, string Body, TimeSpan Duration);

public sealed record LlmDebugError(string Provider, string Model, string Message);

public sealed record LlmDebugEmbeddingRequest(string Provider, string Model, int InputCount);

public sealed record LlmDebugEmbeddingResponse(string Provider, string Model, int VectorCount, TimeSpan Duration);
