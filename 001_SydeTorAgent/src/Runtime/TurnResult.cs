/*
 * Turn error kinds, including policy blocks, and the outcomes of analysing a turn's image.
 */
namespace SydeTor.Agent.Runtime;

public enum TurnErrorKind
{
    General = 0,
    CompletionValidation = 1,
    RecoveryUnavailable = 2,
    RoutePolicyBlocked = 3,
    DataPolicyBlocked = 4,
    EgressPolicyBlocked = 5,
}

public enum TurnImageAnalysisStatus
{
    Analyzed,
    NoUsableRoute,
    RouteFailed,
    EmptyResponse,
}
