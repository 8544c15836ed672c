namespace SydeTor.Agent.Business;

/// <summary>What an inference run was doing, as classified by BusinessLifecycleTelemetryContract.</summary>
public enum BusinessInferenceActivityKind
{
    Unknown,
    Execution,
    IndependentAudit,
    ReportCorrection,
    CreativeSynthesis,
}
