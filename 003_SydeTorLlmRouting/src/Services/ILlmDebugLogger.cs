/*
 * Declares debug logging hooks for model requests, responses and errors, with separate embedding
 * request and response hooks.
 */
#nullable disable

namespace SydeTor.LlmRouting.Services;

public interface ILlmDebugLogger
{
    void LogRequest(LlmDebugRequest request);
    void LogResponse(LlmDebugResponse response);
    void LogError(LlmDebugError error);
    void LogEmbeddingRequest(LlmDebugEmbeddingRequest request);
    void LogEmbeddingResponse(LlmDebugEmbeddingResponse response);
}
