namespace SydeTor.Abstractions.LlmRouting.Decisions;

/// <summary>
/// Owner-side replica of one session's model decision.
/// A user's explicit choice wins permanently; an assessment only replaces
/// a still-automatic selection.
/// </summary>
public sealed record SessionModelSelection
{
    /// <summary>Monotonic per-session revision.</summary>
    public long Revision { get; init; }
    /// <summary>Who/what produced the current selection.</summary>
    public ModelSelectionOrigin Origin { get; init; }
    /// <summary>True once a user explicitly chose; an automatic assessment then never overrides.</summary>
    public bool UserSelected { get; init; }
    /// <summary>The selected route.</summary>
    public string Route { get; init; }
    /// <summary>The selected model.</summary>
    public string Model { get; init; }
    /// <summary>True once the first assessment has run — further assessments need an explicit reassessment request.</summary>
    public bool InitialAssessmentComplete { get; init; }
    /// <summary>An explicit reassessment request, consumed by the next assessment.</summary>
    public ModelReassessment Reassessment { get; init; } = ModelReassessment.None;
}

/// <summary>
/// Pure selection policy. A user choice is never overridden by an
/// automatic assessment.
/// </summary>
public static class ModelSelectionPolicy
{
    /// <summary>True when an automatic assessment is still permitted for this session.</summary>
    public static bool ShouldAssess(SessionModelSelection state) =>
        !state.UserSelected && state.Origin != ModelSelectionOrigin.User
        && (!state.InitialAssessmentComplete || state.Reassessment != ModelReassessment.None);

    /// <summary>Permanent user override: wins over every automatic source and records the user origin.</summary>
    public static SessionModelSelection UserChoice(
        SessionModelSelection state,
        string route,
        string model) =>
        state with
        {
            Revision = state.Revision + 1,
            Origin = ModelSelectionOrigin.User,
            UserSelected = true,
            Route = route,
            Model = model,
            InitialAssessmentComplete = true,
            Reassessment = ModelReassessment.None,
        };

    /// <summary>Applies an assessment result; a null choice keeps the current origin, route and model.</summary>
    public static SessionModelSelection Assessed(SessionModelSelection state, ModelDecisionCandidate? choice) =>
        state with
        {
            Revision = state.Revision + 1,
            InitialAssessmentComplete = true,
            Reassessment = ModelReassessment.None,
            Origin = choice is null ? state.Origin : ModelSelectionOrigin.Decision,
            Route = choice?.Route ?? state.Route,
            Model = choice?.Model ?? state.Model,
        };
}
