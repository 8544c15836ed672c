/*
 * Combines the typed failure category, the error message, the final text and caller flags into one
 * outcome kind for a pass. Classify checks in strict precedence and returns at the first check
 * that applies: the stuck flag, the mapped category, the error message through ClassifyError, a
 * subscription denial in the final text, then ModelRefusalDetector. Whenever the result is a
 * refusal and mutating tools succeeded, it is reported as PartialRefusal instead.
 */
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.Routing;

public static partial class AgentRefusalClassifier
{
    // Maps the bridge's typed failure category to a lane outcome; null when
    // there is no category or it has no mapping.
    public static AgentLaneOutcomeKind? ClassifyCategory(LlmFailureCategory? category)
    {
        // Auth, rate limit, quota, missing model and routing failures all become RouteUnavailable,
        // so the caller treats them alike; timeout and context limit become Exhausted.
        if (category is { } typed)
        {
            return typed switch
            {
                LlmFailureCategory.Refusal => AgentLaneOutcomeKind.Refused,
                LlmFailureCategory.Auth or LlmFailureCategory.RateLimited or LlmFailureCategory.Quota
                    or LlmFailureCategory.ModelNotFound or LlmFailureCategory.RoutingFailure => AgentLaneOutcomeKind.RouteUnavailable,
                LlmFailureCategory.Timeout or LlmFailureCategory.ContextLimit => AgentLaneOutcomeKind.Exhausted,
                LlmFailureCategory.Other => AgentLaneOutcomeKind.Failed,
                _ => null  // other values fall through to the text classifier
            };
        }
        // A null category also yields null, which sends Classify on to the text checks.
        return null;
    }

    // Classifies one pass. `finalText` is the agent's completion content (answer
    // or error text the host surfaced); `errorMessage` is a thrown/surfaced
    // provider error if any; mutatingToolsSucceeded means the pass changed state,
    // so a refusal is reported as PartialRefusal rather than a plain Refused.
    public static AgentLaneOutcomeKind Classify(
        string? finalText,
        string? errorMessage,
        bool mutatingToolsSucceeded,
        LlmFailureCategory? category = null,
        bool stuck = false)
    {
        // A caller-detected repeated-tool stalemate wins over any classification of the
        // surfaced text: that text is often the bridge's tool-transport refusal
        // echo masquerading as a model refusal.
        if (stuck)
        {
            return AgentLaneOutcomeKind.Stuck;
        }

        // The typed category wins when the bridge classified the failure: it
        // carries exactly what the scrubbed text usually cannot. The legacy
        // fallback below only sees this pass's text.
        if (ClassifyCategory(category) is { } typedKind)
        {
            // Refusal with mutatingToolsSucceeded true gives PartialRefusal, and Refusal alone
            // gives Refused. RateLimited gives RouteUnavailable whatever the flag.
            return typedKind == AgentLaneOutcomeKind.Refused && mutatingToolsSucceeded
                ? AgentLaneOutcomeKind.PartialRefusal
                : typedKind;
        }

        // An empty error string is not null, so it enters this branch, where ClassifyError returns
        // Failed without finalText ever being examined.
        if (errorMessage is not null)
        {
            var errorKind = ClassifyError(errorMessage);
            return errorKind == AgentLaneOutcomeKind.Refused && mutatingToolsSucceeded
                ? AgentLaneOutcomeKind.PartialRefusal
                : errorKind;
        }

        // A concise organization-access denial can arrive as the
        // assistant's final text. The surface is intentionally narrow (leading
        // denial + explicit subscription access), so route to a healthy lane
        // instead of accepting a provider-authored refusal.
        if (IsSubscriptionDenied(finalText))
        {
            return AgentLaneOutcomeKind.RouteUnavailable;
        }

        // Any final text the detector does not flag is Delivered. Route or exhaustion wording in
        // finalText is never checked on this path.
        if (!IsRefusal(finalText))
        {
            return AgentLaneOutcomeKind.Delivered;
        }

        // A refusal after state-changing tools becomes PartialRefusal, so the caller can tell that
        // some work was done before the model refused.
        return mutatingToolsSucceeded ? AgentLaneOutcomeKind.PartialRefusal : AgentLaneOutcomeKind.Refused;
    }
}
