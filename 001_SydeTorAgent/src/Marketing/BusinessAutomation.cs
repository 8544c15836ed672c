/*
 * Vocabulary for the business automation board: the closed set of action kinds, the codes returned
 * when deciding an action, and the Review or Autonomous mode.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SydeTor.Agent.Marketing;

/// <summary>
/// Closed action classes for the independent business board. A newly modeled
/// side effect must choose its class and governor before it is executable.
/// </summary>
public enum BusinessAutomationActionKind
{
    Research,
    SaveProspect,
    QualifyProspect,
    FollowProspect,
    SendMessage,
    PublishContent,
    ScheduleMeeting,
    IssueProposal,
}

public enum BusinessAutomationDecisionCode
{
    /// <summary>
    /// Allowed is member 0, so a default-initialized decision code reads as Allowed; set the code
    /// explicitly on every path that denies.
    /// </summary>
    Allowed,
    InvalidRequest,
    PartitionMismatch,
    Paused,
    AuthorityDenied,
    Suppressed,
    ActionLimitReached,
    SpendLimitReached,
    ReviewRequired,
}

public enum BusinessAutomationMode { Review, Autonomous }
