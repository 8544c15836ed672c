/*
 * Declares the business automation action kinds, the decision codes a request can receive (from
 * Allowed to ReviewRequired), and the choice between review and autonomous mode.
 */
using SydeTor.Agent.InstructionChat;
using SydeTor.Agent.Library;
using SydeTor.Agent.Routing;
using SydeTor.Agent.Tools;
using SydeTor.Agent.Instructions;
using SydeTor.Agent.Maintenance;
using SydeTor.Agent.Knowledge;
using SydeTor.Agent.Web;
using SydeTor.Agent.Interactions;

namespace SydeTor.Agent.Marketing;

public enum BusinessAutomationActionKind
{
    Research, SaveProspect, QualifyProspect, FollowProspect,
    SendMessage, PublishContent, ScheduleMeeting, IssueProposal
}

public enum BusinessAutomationDecisionCode
{
    Allowed, InvalidRequest, PartitionMismatch, Paused, AuthorityDenied,
    Suppressed, ActionLimitReached, SpendLimitReached, ReviewRequired
}

public enum BusinessAutomationMode { Review, Autonomous }
