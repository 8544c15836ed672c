namespace SydeTor.Agent.Communication;

/// <summary>One concrete result of a goal: a post, an email, a pull request, a reply — or a
/// milestone an agent worker reached. Recorded as it happens so the owner sees progress as a
/// walk of the results instead of silence until the whole goal finishes.</summary>
public sealed record GoalResult(
    string Id,
    Guid GoalId,
    int Attempt,
    long Sequence,
    DateTimeOffset RecordedUtc,
    DateTimeOffset OccurredAtUtc,
    GoalResultKind Kind,
    GoalResultState State,
    string? Title = null,
    string? Url = null,
    string? Audience = null,
    string? Summary = null,
    string? Source = null,
    string? ExternalId = null,
    string? Evidence = null)
{
    public long Revision { get; init; } = 1;
}

/// <summary>One page of a goal's results in RecordedUtc order; Total is every result the
/// goal has, so offering more does not walk the rest of the list.</summary>
public sealed record GoalResultPage(IReadOnlyList<GoalResult> Results, int Total, int Offset, bool HasMore);

/// <summary>Validation for GoalResult, shared by the administration the agent runtime exposes
/// and the goal_results.record tool the worker's turn runs under — one definition of a
/// well-formed result, so the owner's ledger means the same thing however it was recorded.</summary>
public static class GoalResults
{
    public const int MaximumTitleCharacters = 200;
    public const int MaximumSummaryCharacters = 1_000;
    public const int MaximumAudienceCharacters = 200;
    public const int MaximumEvidenceCharacters = 500;
    public const int MaximumUrlCharacters = 2_048;
    public const int MaximumExternalIdCharacters = 200;

    public const string WorkerGuidance =
        "Record every concrete result of this goal the moment it is real with goal_results.record: " +
        "a post or comment published, a message or email sent, a submission or pull request opened, " +
        "a commit or release shipped, a document delivered. Give the kind, a short plain title, the " +
        "public URL when one exists, the audience (channel, forum, list or person), a one-line summary, " +
        "the state (Done, Pending when awaiting acceptance, Verified after reading back the public form, " +
        "Failed, Withdrawn) and a stable externalId so later updates replace the earlier record. This " +
        "ledger is what the owner reads as progress; tool receipts are not shown to them. Never record " +
        "something that did not happen, never record credentials, and never redo an action to obtain a record.";

    public static GoalResultDraft Validate(GoalResultDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        if (!Enum.IsDefined(draft.Kind) || !Enum.IsDefined(draft.State))
            throw new ArgumentException("Use a known result kind and state.");

        var title = Clean(draft.Title, MaximumTitleCharacters, "title", required: true)!;
        var url = Clean(draft.Url, MaximumUrlCharacters, "url");
        if (url is not null &&
            (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https")))
            throw new ArgumentException("url must be an absolute http(s) link.");
        url = url is null ? null : new Uri(url).AbsoluteUri;

        return draft with
        {
            Title = title,
            Url = url,
            Audience = Clean(draft.Audience, MaximumAudienceCharacters, "audience"),
            Summary = Clean(draft.Summary, MaximumSummaryCharacters, "summary"),
            ExternalId = Clean(draft.ExternalId, MaximumExternalIdCharacters, "externalId"),
            Evidence = Clean(draft.Evidence, MaximumEvidenceCharacters, "evidence")
        };
    }

    /// <summary>The identity two recordings of the same result share: the worker's external id
    /// when it gave one, otherwise the public url — so re-recording a post replaces the result
    /// about that post instead of listing the post twice.</summary>
    public static string? IdentityKey(GoalResultDraft draft)
        => !string.IsNullOrEmpty(draft.ExternalId)
            ? "id:" + draft.ExternalId
            : !string.IsNullOrEmpty(draft.Url)
                ? "url:" + draft.Url
                : null;

    /// <summary>Trims, rejects control characters other than tabs/newlines, bounds the length —
    /// one definition of a well-formed text value.</summary>
    private static string? Clean(string? value, int maximum, string name, bool required = false)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return required ? throw new ArgumentException($"{name} is required.") : null;
        if (trimmed.Any(c => char.IsControl(c) && c is not ('\t' or '\n' or '\r')))
            throw new ArgumentException($"{name} contains control characters.");
        trimmed = string.Join('\n', trimmed.Split('\n').Select(line => line.Replace("\r", "").Replace("\t", " ").Trim()));
        return trimmed.Length <= maximum
            ? trimmed
            : throw new ArgumentException($"{name} is longer than {maximum} characters.");
    }
}
