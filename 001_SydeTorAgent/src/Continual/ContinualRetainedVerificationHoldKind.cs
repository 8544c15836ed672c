namespace SydeTor.Agent.Continual;

/// <summary>Why a verification candidate is retained on hold instead of being re-run.</summary>
public enum ContinualRetainedVerificationHoldKind
{
    LocalResultOrEffectContractDenied,
}
