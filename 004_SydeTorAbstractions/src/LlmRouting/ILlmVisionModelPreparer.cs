/*
 * The model is nullable, so a caller with no chosen vision model can still ask for preparation;
 * the outcome comes back as an LlmPreparedVisionModel.
 */
namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Makes a vision-role model runnable immediately before the smart-routing
/// planner builds vision candidates. Creating/repairing the runner is not an
/// inference generation, so it is safe outside routing diagnostics.
/// </summary>
public interface ILlmVisionModelPreparer
{
    Task<LlmPreparedVisionModel> PrepareVisionModelAsync(
        string? model,
        CancellationToken cancellationToken = default);
}
