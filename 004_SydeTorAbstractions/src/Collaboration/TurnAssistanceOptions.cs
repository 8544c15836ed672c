/*
 * Holds one turn's settings for collecting extra model opinions and an independent review, and
 * checks them before use. Enabled is true when either step is on, Summary builds a label such as
 * "2 opinions / Independent review" (empty when both are off), and Validate returns the first
 * user-facing error, or null when the settings are acceptable.
 */
namespace SydeTor.Abstractions.Collaboration;

/// <summary>Extra opinions or an independent review before an answer is confirmed.</summary>
public sealed record TurnAssistanceOptions
{
    public bool RecommendOpinionModels { get; init; } = true;

    /// <summary>
    /// Counts only when RecommendOpinionModels is true; otherwise the count is OpinionModels.Count.
    /// </summary>
    public int OpinionCount { get; init; } = 1;

    public bool RecommendReviewer { get; init; } = true;

    public bool GetOpinionsFirst { get; init; }

    public IReadOnlyList<AssistanceModelChoice> OpinionModels { get; init; } = Array.Empty<AssistanceModelChoice>();

    public bool ReviewBeforeFinishing { get; init; }

    public AssistanceModelChoice? Reviewer { get; init; }

    public bool Enabled => GetOpinionsFirst || ReviewBeforeFinishing;

    public string Summary => string.Join(" / ", new[]
    {
        GetOpinionsFirst ? $"{(RecommendOpinionModels ? OpinionCount : OpinionModels.Count)} opinion{((RecommendOpinionModels ? OpinionCount : OpinionModels.Count) == 1 ? "" : "s")}" : null,
        ReviewBeforeFinishing ? "Independent review" : null
    }.Where(s => s is not null));

    public string? Validate()
    {
        if (GetOpinionsFirst)
        {
            var count = RecommendOpinionModels ? OpinionCount : OpinionModels.Count;
            if (count is < 1 or > 4)
            {
                return "Choose one to four models for opinions.";
            }
        }

        // Duplicates are judged by the provider and model pair, ignoring Key and RouteName, so two
        // keys for one model fail.
        if (GetOpinionsFirst && OpinionModels.Select(m => (m.Provider, m.Model)).Distinct().Count() != OpinionModels.Count)
        {
            return "Choose each opinion model only once.";
        }

        // A reviewer must be named only when none is recommended.
        if (ReviewBeforeFinishing && !RecommendReviewer && Reviewer is null)
        {
            return "Choose an agent for the review.";
        }

        // Only models for enabled steps are checked, so leftover opinion models cannot fail
        // validation while GetOpinionsFirst is off.
        var selectedModels = (GetOpinionsFirst ? OpinionModels : Array.Empty<AssistanceModelChoice>())
            .Concat(ReviewBeforeFinishing && Reviewer is not null ? new[] { Reviewer } : Array.Empty<AssistanceModelChoice>());
        if (selectedModels.Any(m => string.IsNullOrWhiteSpace(m.Key) || string.IsNullOrWhiteSpace(m.Provider) || string.IsNullOrWhiteSpace(m.Model)))
        {
            return "A selected model is no longer available. Choose it again.";
        }

        return null;
    }
}
