/*
 * Enumerations for business automation: the kinds of action it can take, Review or Autonomous
 * mode, and the decision codes. In the decision codes, Allowed is zero and each other code names a
 * different outcome.
 */
using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.Marketing;

public enum BusinessAutomationActionKind
{
    Research = 0,
    SaveProspect = 1,
    QualifyProspect = 2,
    FollowProspect = 3,
    SendMessage = 4,
    PublishContent = 5,
    ScheduleMeeting = 6,
    IssueProposal = 7,
}

public enum BusinessAutomationMode
{
    Review = 0,
    Autonomous = 1,
}

public enum BusinessAutomationDecisionCode
{
    Allowed = 0,
    InvalidRequest = 1,
    PartitionMismatch = 2,
    Paused = 3,
    AuthorityDenied = 4,
    Suppressed = 5,
    ActionLimitReached = 6,
    SpendLimitReached = 7,
    ReviewRequired = 8,
}
