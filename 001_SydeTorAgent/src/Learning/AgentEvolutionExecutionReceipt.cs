/*
 * Lists the kinds of learned practice and the states a routine learning revision can hold.
 */
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Continual;

namespace SydeTor.Agent.Learning;

public enum AgentLearnedPracticeKind
{
    VerifyEvidence = 0,
    ConsultKnowledge = 1,
    AskClarifyingQuestion = 2,
    RecordOutcome = 3,
}

public enum AgentRoutineLearningRevisionState
{
    Staged = 0,
    Active = 1,
    Superseded = 2,
    Rejected = 3,
    Adopted = 4,
}
