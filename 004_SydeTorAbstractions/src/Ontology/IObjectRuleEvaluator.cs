/*
 * Returns one ObjectRuleDecision per context; the sibling ObjectRuleDecisionKind enum lists
 * allowed, denied and approval-required outcomes.
 */
namespace SydeTor.Abstractions.Ontology;

/// <summary>Evaluates policy, preconditions, and validations for one action.</summary>
public interface IObjectRuleEvaluator
{
    Task<ObjectRuleDecision> EvaluateAsync(
        ObjectRuleContext context,
        CancellationToken ct = default);
}
