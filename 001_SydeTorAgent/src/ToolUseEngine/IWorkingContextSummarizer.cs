/*
 * Declares an asynchronous summarizer that turns a summarization request into a working context
 * snapshot.
 */
using System.Text.Json;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Routing;

namespace SydeTor.Agent.ToolUseEngine;

public interface IWorkingContextSummarizer
{
    Task<WorkingContextSnapshot> SummarizeAsync(
        WorkingContextSummarizationRequest request,
        CancellationToken cancellationToken = default);
}
