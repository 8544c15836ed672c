/*
 * Immutable status summaries: one record per agent with health advice and run state, and one per
 * background task with progress, outcome and attempt count.
 */
using System;using System.Collections.Generic;
namespace SydeTor.Agent.Manager;

public sealed record ManagerAgentSummary(string Slug,string DisplayName,string RoleLabel,string HealthSeverity,string HealthHeadline,string HealthExplanation,string SuggestedFix,string CurrentAction,bool IsRunning,int PendingTasks);

public sealed record ManagerBackgroundTaskSummary(Guid Id,string ObjectiveSummary,string PlainStatus,bool IsActive,bool NeedsUserAttention,string CurrentStep,string OutcomeSummary,int AttemptCount,DateTimeOffset UpdatedAtUtc);
