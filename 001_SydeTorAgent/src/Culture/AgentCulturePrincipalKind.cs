/*
 * Classifies a culture principal as a person, company or team.
 */
namespace SydeTor.Agent.Culture;

public enum AgentCulturePrincipalKind
{
    Person = 0,
    Company = 1,
    Team = 2,
}
