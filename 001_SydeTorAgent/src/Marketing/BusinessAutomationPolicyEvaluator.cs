/*
 * Decides whether one proposed business automation operation may run, judged against a workspace
 * policy and a snapshot of today's committed usage. A request describes the action and its
 * worst-case cost, and a context carries the caller's usage totals and authority flags. Evaluate
 * runs a fixed sequence of checks and returns the first failing decision code, or Allowed if none
 * fails. Nothing is stored between calls, so the caller must pass fresh committed totals and
 * record any reservation itself before dispatch.
 */
using System;

namespace SydeTor.Agent.Marketing;

/// <summary>One proposed operation and its worst-case usage.</summary>
public sealed record BusinessAutomationRequest(
    string PartitionId,
    BusinessAutomationActionKind Kind,
    int ExternalActionUnits = 1,
    decimal CloudCostUsd = 0m);

/// <summary>Current committed usage and derived authority decisions.</summary>
public sealed record BusinessAutomationContext(
    bool ExistingAuthorityGranted,
    bool Suppressed = false,
    bool ExactActionReviewed = false,
    int ExternalActionsCommittedToday = 0,
    decimal CloudSpendCommittedTodayUsd = 0m);

/// <summary>An atomic admission decision.</summary>
public sealed record BusinessAutomationDecision(
    BusinessAutomationDecisionCode Code,
    string Detail)
{
    /// <summary>True only when the operation may be admitted.</summary>
    public bool Allowed { get => Code == BusinessAutomationDecisionCode.Allowed; }
}

/// <summary>Pure, deterministic business operation admission policy.</summary>
public static class BusinessAutomationPolicyEvaluator
{
    /// <summary>True for actions that can reach people, public channels, or money.</summary>
    public static bool HasExternalEffect(BusinessAutomationActionKind kind)
    {
        // Values outside the switch throw instead of being treated as internal or external;
        // Evaluate screens out undefined enum values before calling this.
        return kind switch
        {
            BusinessAutomationActionKind.Research or BusinessAutomationActionKind.SaveProspect or BusinessAutomationActionKind.QualifyProspect => false,
            BusinessAutomationActionKind.FollowProspect or BusinessAutomationActionKind.SendMessage or BusinessAutomationActionKind.PublishContent or BusinessAutomationActionKind.ScheduleMeeting or BusinessAutomationActionKind.IssueProposal => true,
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };
    }

    /// <summary>Evaluates a business action from the current daily-use snapshot.</summary>
    public static BusinessAutomationDecision Evaluate(
        BusinessAutomationPolicy policy,
        BusinessAutomationRequest request,
        BusinessAutomationContext context)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(context);
        // Policy validation runs before any request field is inspected.
        policy.Validate();

        // Malformed input and negative usage totals are reported as InvalidRequest instead of
        // throwing, so callers always get a decision code for bad evidence.
        if (string.IsNullOrWhiteSpace(request.PartitionId) ||
            !Enum.IsDefined(request.Kind) ||
            request.ExternalActionUnits < 1 ||
            request.CloudCostUsd < 0m ||
            context.ExternalActionsCommittedToday < 0 ||
            context.CloudSpendCommittedTodayUsd < 0m)
        {
            return new BusinessAutomationDecision(
                BusinessAutomationDecisionCode.InvalidRequest,
                "The host action or usage evidence is invalid.");
        }

        // Ordinal comparison means partition ids differing only in case are treated as different
        // workspaces.
        if (!string.Equals(policy.PartitionId, request.PartitionId, StringComparison.Ordinal))
            return new BusinessAutomationDecision(
                BusinessAutomationDecisionCode.PartitionMismatch,
                "The action belongs to a different workspace.");

        if (policy.Paused)
            return new BusinessAutomationDecision(
                BusinessAutomationDecisionCode.Paused,
                "Business automation is paused.");

        // Authority is checked for every action, internal ones included, whereas suppression, the
        // action limit and review apply only to external actions.
        if (!context.ExistingAuthorityGranted)
            return new BusinessAutomationDecision(
                BusinessAutomationDecisionCode.AuthorityDenied,
                "The current action lacks its existing authority or eligibility.");

        var external = HasExternalEffect(request.Kind);
        if (external && context.Suppressed)
            return new BusinessAutomationDecision(
                BusinessAutomationDecisionCode.Suppressed,
                "The target is excluded from further external actions.");

        // A null limit skips this check. The request is compared with the remaining allowance, so
        // committed plus units is never summed and cannot overflow: with limit 10 and 8 committed,
        // 3 units exceed the 2 remaining and are refused, while 2 units pass.
        if (external &&
            policy.DailyExternalActionLimit is { } actionLimit &&
            (context.ExternalActionsCommittedToday > actionLimit ||
             request.ExternalActionUnits > actionLimit - context.ExternalActionsCommittedToday))
        {
            return new BusinessAutomationDecision(
                BusinessAutomationDecisionCode.ActionLimitReached,
                "The daily external action allowance is exhausted.");
        }

        // A zero-cost request passes even when the budget is already exceeded, and this check
        // covers internal actions too. With budget 5, 4.5 committed and cost 0.75, 0.75 exceeds
        // the 0.5 remaining and is refused.
        if (request.CloudCostUsd > 0m &&
            policy.DailyCloudBudgetUsd is { } budget &&
            (context.CloudSpendCommittedTodayUsd > budget ||
             request.CloudCostUsd > budget - context.CloudSpendCommittedTodayUsd))
        {
            return new BusinessAutomationDecision(
                BusinessAutomationDecisionCode.SpendLimitReached,
                "The cloud spend reservation exceeds the daily allowance.");
        }

        // Review comes after the limits, so an unreviewed action that is also over a limit reports
        // the limit, not ReviewRequired.
        if (external &&
            policy.Mode == BusinessAutomationMode.Review &&
            !context.ExactActionReviewed)
        {
            return new BusinessAutomationDecision(
                BusinessAutomationDecisionCode.ReviewRequired,
                "Review the exact proposed action before dispatch.");
        }

        return new BusinessAutomationDecision(
            BusinessAutomationDecisionCode.Allowed,
            external
                ? "The action fits the selected mode and existing authority; reserve it before dispatch."
                : "Research or internal lead work fits the current workspace authority.");
    }
}
