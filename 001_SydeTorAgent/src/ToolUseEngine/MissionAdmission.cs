/*
 * Gates scheduled tool calls for a mission. Before a call runs or is replayed, the host's
 * execution check is invoked, and on admission a budget reservation is taken when the turn carries
 * a budget reference. MissionWorkingContext separately turns a continual objective snapshot into
 * the authority record given to the working context.
 */
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Continual;
using System.Text.Json;

namespace SydeTor.Agent.ToolUseEngine;

public sealed class MissionScheduledToolAdmission(AgentSession session,
 IScheduledToolBudgetReservation? budgets=null):IScheduledToolAdmission
{
 public Task ValidateReplayAsync(ScheduledToolRecord call,CancellationToken ct)=>ValidateExecutionAsync(ct);
 public async Task<IAsyncDisposable> AdmitAsync(ScheduledToolRecord call,CancellationToken ct)
 {
  await ValidateExecutionAsync(ct);
  var reference=session.TurnContext?.MissionBudgetReference;
  // A blank reference admits the call with a no-op lease. A real reference with no reservation
  // adapter throws instead of running the call without a budget.
  return string.IsNullOrWhiteSpace(reference)
   ? new UnlimitedReservation()
   : await (budgets??throw new InvalidOperationException(
    "Configured mission budget requires its reservation adapter.")).ReserveAsync(call,reference,ct);
 }
 private Task ValidateExecutionAsync(CancellationToken ct)
 {
  ct.ThrowIfCancellationRequested();
  // With no turn context or no objective id there is nothing to check. An objective with no host
  // delegate throws.
  return session.TurnContext?.MissionObjectiveId is null ? Task.CompletedTask :
   (session.TurnContext.ValidateMissionExecution
    ??throw new InvalidOperationException("Mission requires the host execution fence."))(ct);
 }
 private sealed class UnlimitedReservation:IAsyncDisposable
 {public ValueTask DisposeAsync()=>ValueTask.CompletedTask;}
}

public static class MissionWorkingContext
{
 public static WorkingContextAuthority Authority(ContinualObjectiveSnapshot objective)=>new()
 {
  Objective=objective.ObjectiveText,
  Digest=MissionVerification.Digest(JsonSerializer.Serialize(new
   {objective.Authority,Criteria=MissionVerification.CriteriaDigest(objective),History=objective.SteeringHistory})),
  SteeringRevision=objective.Mission?.ConstraintVersion??0,
  MissionStateVersion=objective.Version,
  Constraints=objective.Mission?.Constraints??Array.Empty<string>(),
  AcceptanceCriteria=MissionVerification.Criteria(objective).Select(c=>JsonSerializer.Serialize(c)).ToArray(),
  CompletedReceiptIds=objective.Receipts
   .Where(r=>r.State==ContinualToolReceiptState.Completed&&r.WasDispatched)
   .Select(r=>r.Attempt+":"+r.ToolCallId).ToArray(),
  PendingCallIds=objective.Receipts.Where(r=>r.State==ContinualToolReceiptState.Started)
   .Select(r=>r.ToolCallId).ToArray(),
  UnresolvedIssues=string.IsNullOrWhiteSpace(objective.ContinuationFeedback)
   ? Array.Empty<string>() : [objective.ContinuationFeedback],
  BudgetReference=objective.Mission?.BudgetReference,
  AllowedSourceAccountIds=objective.Authority.ScopeKind=="SelectedAccounts"
   ? objective.Authority.EffectiveScopeValues.Select(Guid.Parse).ToHashSet()
   : objective.Authority.ScopeKind=="TrustedProfileWide" ? null : [],
 };
}
