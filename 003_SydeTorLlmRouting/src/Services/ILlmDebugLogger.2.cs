/*
 * Receives debug records for requests, responses and errors, with separate methods for embedding
 * requests and responses.
 */
namespace SydeTor.LlmRouting.Services;

public interface ILlmDebugLogger
{
    void LogRequest(LlmDebugRequest request);
    void LogResponse(LlmDebugResponse response);
    void LogError(LlmDebugError error);
    void LogEmbeddingRequest(LlmDebugEmbeddingRequest request);
    void LogEmbeddingResponse(LlmDebugEmbeddingResponse response);
}
