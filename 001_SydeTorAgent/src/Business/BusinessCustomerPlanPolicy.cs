/*
 * Cleans up and checks a plain-language business goal request and the customer draft built from
 * it. NormalizeGoal trims input, moves a bare site address typed as the goal into Website, and
 * supplies a default goal when only an accepted website remains. ValidateGoal rejects an empty
 * goal, so a website-only request passes only after that normalization. FromOwnerAudience fills an
 * empty search query and fit phrases from the audience, and ValidateDraft rejects any draft that
 * Missing still reports on.
 */
using SydeTor.Agent.Marketing;

namespace SydeTor.Agent.Business;

/// <summary>Versioned deterministic policy for interpreting a plain-language business goal.</summary>
public static class BusinessCustomerPlanPolicy
{
    /// <summary>
    /// MaximumProspects caps both the research budget in ValidateGoal and the results per query in
    /// ValidateDraft.
    /// </summary>
    public const int DefaultResearchBudget = 3, MaximumProspects = 10;
    public const string FunctionType = "business-setup-planning";

    public static BusinessCustomerGoalRequest NormalizeGoal(BusinessCustomerGoalRequest request)
    {
        // A pasted website can be entered in either field; prose remains only
        // under Goal so the service can apply trusted HTTPS normalisation here.
        var goal = request.Goal?.Trim() ?? "";
        var website = NormalizeWebsite(request.Website?.Trim());
        // The goal is taken as the site address only when no website was given. The goal is then
        // cleared.
        if (string.IsNullOrWhiteSpace(website)
            && NormalizeWebsite(goal) is { } completed
            && LeadResearchUrlPolicy.TryGetBusinessUri(completed, out _))
        {
            website = completed;
            goal = "";
        }

        // If the website is not accepted, an empty goal stays empty and ValidateGoal rejects it.
        if (goal.Length == 0 && LeadResearchUrlPolicy.TryGetBusinessUri(website, out _))
            goal = "Prepare a customer research plan and draft sales material for this business.";
        // A blank website becomes null, so later checks treat it as absent.
        return request with { Goal = goal, Website = string.IsNullOrWhiteSpace(website) ? null : website };
    }

    public static void ValidateGoal(BusinessCustomerGoalRequest request)
    {
        if (request.ResearchBudget is < 1 or > MaximumProspects)
            throw new ArgumentException("Choose a research budget of 1–10 companies for this saved plan.");
        // Tab, newline and carriage return are allowed. Any other control character fails.
        if (string.IsNullOrWhiteSpace(request.Goal) || request.Goal.Length > 2000
            || request.Goal.Any(c => char.IsControl(c) && c is not '\t' and not '\n' and not '\r'))
            throw new ArgumentException("Describe your business goal in at most 2000 characters.");
        // ValidateGoal does not normalize, so the website must already pass the policy as given.
        if (!string.IsNullOrWhiteSpace(request.Website)
            && !LeadResearchUrlPolicy.TryGetBusinessUri(request.Website, out _))
            throw new ArgumentException("Choose an ordinary public business website without sign-in or private network access.");
    }

    /// <summary>Use the resolved audience only when the model omitted explicit queries.</summary>
    public static BusinessCustomerDraft FromOwnerAudience(BusinessCustomerDraft draft)
    {
        var audience = LeadDiscovery.Normalize(draft.Audience ?? "");
        return draft with
        {
            SearchQuery = string.IsNullOrWhiteSpace(draft.SearchQuery) && audience.Length is > 0 and <= 300
                ? audience : draft.SearchQuery?.Trim() ?? "",
            FitPhrases = draft.FitPhrases is { Length: > 0 } phrases
                ? [.. phrases.Select(static x => x?.Trim() ?? "")]
                : audience.Length is >= 3 and <= 100 ? [audience] : []
        };
    }

    public static string[] Missing(BusinessCustomerDraft draft)
    {
        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(draft.Name)) missing.Add("Business name");
        // IsDefined flags Kind values cast from numbers with no named member.
        if (!Enum.IsDefined(draft.Kind)) missing.Add("Service or product offer");
        if (string.IsNullOrWhiteSpace(draft.Offer)) missing.Add("Offer to review");
        if (string.IsNullOrWhiteSpace(draft.Audience)) missing.Add("Intended customers");
        if (string.IsNullOrWhiteSpace(draft.SearchQuery)) missing.Add("Public business search");
        if (draft.FitPhrases is not { Length: > 0 }) missing.Add("Words to match on customer business pages");
        return [.. missing];
    }

    public static void ValidateDraft(BusinessCustomerDraft draft)
    {
        // A null name, offer or audience also fails these patterns.
        if (draft.Name is not { Length: <= 200 } || draft.Offer is not { Length: <= 4000 }
            || draft.Audience is not { Length: <= 2000 } || Missing(draft).Length != 0)
            throw new ArgumentException("Review the business name, offer, intended customers and public research criteria.");
        // The request is built only so that its Validate call can throw.
        new LeadDiscoveryRequest
        {
            Queries = [draft.SearchQuery],
            RequiredPhrases = draft.FitPhrases,
            MaxResultsPerQuery = MaximumProspects
        }.Validate();
    }

    internal static string? NormalizeWebsite(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Any(char.IsWhiteSpace)) return value;
        if (LeadResearchUrlPolicy.TryGetBusinessUri(value, out var uri)) return uri.AbsoluteUri;

        // Accept a plain company site address without accepting prose
        // or embedded user information.
        if (!value.Contains(':', StringComparison.Ordinal)
            && value.Contains('.', StringComparison.Ordinal)
            && LeadResearchUrlPolicy.TryGetBusinessUri("https://" + value, out uri))
            return uri.AbsoluteUri;
        // Input that is not accepted comes back as given, and the callers' policy checks decide
        // what happens to it.
        return value;
    }
}
