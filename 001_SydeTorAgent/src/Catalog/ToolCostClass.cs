/*
 * Ranks tool cost; LocalRead and BoundedNetworkRead alias Cheap and Moderate.
 */
namespace SydeTor.Agent.Catalog;

public enum ToolCostClass
{
    Trivial = 0,
    Cheap = 1,
    LocalRead = Cheap,
    Moderate = 2,
    BoundedNetworkRead = Moderate,
    External = 3,
    LlmCall = 4,
    Expensive = 5,
}
