/*
 * Result of applying one step, with an optional run snapshot.
 */
namespace SydeTor.Agent.Playbooks;

public sealed record PlaybookStepApplyResult(
    bool Ok,
    string PlaybookId,
    string AppliedStepId,
    string Message,
    PlaybookRunSnapshot? Snapshot = null);
