using SydeTor.Agent.BusinessScenarios;

namespace SydeTor.Agent.Business;

/// <summary>
/// Pure routing contracts consumed by the service. Keeping these as policy makes the
/// metric semantics deterministic and prevents a generated explanation from creating
/// evidence provenance or issue an action.
/// </summary>
public static class BusinessLifecycleTelemetryContract
{
    /// <summary>
    /// Audit and correction flags must agree between execution and binding; any mismatch yields
    /// Unknown instead of a guess.
    /// </summary>
    public static BusinessInferenceActivityKind ClassifyInference(
        bool executionAudit, bool bindingAudit, Guid? executionCorrectionId, Guid? bindingCorrectionId,
        bool creativeSynthesis = false)
    {
        // A correction counts only when both ids are present, equal and non-empty; a single id or
        // a mismatch is Unknown.
        if (executionCorrectionId is not null || bindingCorrectionId is not null)
            return executionCorrectionId is { } a && a != Guid.Empty && a == bindingCorrectionId
                ? BusinessInferenceActivityKind.ReportCorrection : BusinessInferenceActivityKind.Unknown;
        if (executionAudit != bindingAudit) return BusinessInferenceActivityKind.Unknown;
        // An audit outranks creative synthesis when both are set.
        if (executionAudit) return BusinessInferenceActivityKind.IndependentAudit;
        if (creativeSynthesis) return BusinessInferenceActivityKind.CreativeSynthesis;
        return BusinessInferenceActivityKind.Execution;
    }

    /// <summary>
    /// Kinds not listed here map to Unknown, so new event kinds never receive provenance
    /// implicitly.
    /// </summary>
    public static BusinessEvidenceOrigin WorldOrigin(BusinessScenarioEventKind kind) => kind switch
    {
        BusinessScenarioEventKind.Seed => BusinessEvidenceOrigin.SeededWorldEvent,
        BusinessScenarioEventKind.Injected => BusinessEvidenceOrigin.InjectedWorldEvent,
        BusinessScenarioEventKind.AgentOutput => BusinessEvidenceOrigin.AgentOutput,
        _ => BusinessEvidenceOrigin.Unknown
    };
}
