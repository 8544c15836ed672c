/*
 * A named provider that turns a DecisionConnection and a request into one ChoiceDecision.
 */
namespace SydeTor.Abstractions.LlmRouting.Decisions;

public interface IChoiceDecisionProvider
{
    string Name { get; }
    Task<ChoiceDecision> ChooseAsync(
        DecisionConnection connection,
        ChoiceDecisionRequest request,
        CancellationToken ct = default);
}
