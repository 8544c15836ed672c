/*
 * Allowed is member 0 and therefore the value of an unset field.
 */
namespace SydeTor.Abstractions.Ontology;

public enum ObjectRuleDecisionKind
{
    Allowed,
    Denied,
    RequiresApproval
}
