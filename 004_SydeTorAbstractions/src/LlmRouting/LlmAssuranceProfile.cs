/*
 * How strictly a call's route must be proven before it runs. Standard takes any admitted route;
 * Verified asks for current function evidence; Critical also refuses a weaker fallback, so the
 * call fails rather than quietly running on a lesser model.
 */
namespace SydeTor.Abstractions.LlmRouting;

public enum LlmAssuranceProfile
{
    Standard,
    Verified,
    Critical
}
