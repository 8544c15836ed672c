/*
 * Carries one turn's profile, agent and procedure job, plus a learning context and a prefix flag
 * that only code in the same assembly can set.
 */
using SydeTor.Agent.Procedures;
using System;

namespace SydeTor.Agent.Learning;

public sealed record AgentRoutineLearningTurnScope(
    Guid EmployeeProfileId,
    string ActingAgentId,
    AgentProcedureJob ProcedureJob)
{
    public AgentRoutineLearningContext? LearningContext { get; private set; }

    public bool AcceptedProcedurePrefix { get; private set; }

    internal void BindLearningContext(AgentRoutineLearningContext context)
    {
        // Null throws, so once bound the context stays non-null; a later call may replace it.
        LearningContext = context ?? throw new ArgumentNullException(nameof(context));
    }

    internal void RecordAcceptedProcedurePrefix(bool accepted)
    {
        AcceptedProcedurePrefix = accepted;
    }
}
