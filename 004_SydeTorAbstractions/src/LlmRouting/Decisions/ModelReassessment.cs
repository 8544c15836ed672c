namespace SydeTor.Abstractions.LlmRouting.Decisions;

/// <summary>
/// Why a decision is being prepared. The first state contains no retained ranking memory:
/// it is a new decision with current catalog evidence, not a reused recommendation.
/// </summary>
public enum ModelReassessment { None, FirstPrompt, Failure, ScopeChanged, UserRequested }
