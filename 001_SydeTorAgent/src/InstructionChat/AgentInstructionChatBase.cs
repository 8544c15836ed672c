namespace SydeTor.Agent.InstructionChat;

/// <summary>
/// A chat session that edits an agent's operating manual in plain language.
/// </summary>
/// <remarks>
/// The current operating manual is the active version. A chat session holds a
/// working DRAFT with its own transcript; each turn the model may rewrite the
/// whole manual and the result becomes the draft. Nothing becomes active until
/// <see cref="ApplyProposalAsync"/> is called.
///
/// Anything that looks like a secret is pulled out of the conversation before
/// the model sees it and held as a pending credential until the draft is applied.
/// </remarks>
public abstract class AgentInstructionChatBase
{
    /// <summary>
    /// Called on the raw message before anything else. Only the returned SanitizedText is stored or
    /// sent on, so it must not contain the extracted values.
    /// </summary>
    protected abstract InstructionExtraction ExtractSecrets(string rawText);

    protected abstract Task<InstructionAmendment> AmendAsync(string recipeText,
        IReadOnlyList<InstructionChatMessage> priorTurns, string sanitizedRequest, CancellationToken ct);

    protected abstract Task<IReadOnlyList<string>> DetectCapabilityGapsAsync(string recipeText, CancellationToken ct);

    protected abstract Task<InstructionApplyOutcome> ApplyRecipeAsync(string recipeText,
        IReadOnlyList<InstructionCredential> credentials, CancellationToken ct);

    /// <summary>
    /// The draft this session is editing. Null until the first turn produces one.
    /// </summary>
    public string? ProposedRecipeText { get; private set; }

    /// <summary>
    /// A draft that is only whitespace counts as no proposal.
    /// </summary>
    public bool HasProposal => !string.IsNullOrWhiteSpace(ProposedRecipeText);

    /// <summary>
    /// What the current operating manual was when the draft was started. Recorded
    /// once per draft, reset on apply / discard.
    /// </summary>
    public string? ProposalBaseRecipeText { get; private set; }

    /// <summary>
    /// Credentials the chat has pulled out of the conversation, waiting to be
    /// handed over when the draft is applied.
    /// </summary>
    public IReadOnlyList<InstructionCredential> PendingCredentials => _pendingCredentials;

    private readonly List<InstructionCredential> _pendingCredentials = new();
    private readonly List<InstructionChatMessage> _transcript = new();

    public IReadOnlyList<InstructionChatMessage> Transcript => _transcript;

    /// <summary>
    /// The manual the session was opened against.
    /// </summary>
    public string CurrentRecipeText { get; private set; } = "";

    /// <summary>Begin editing <paramref name="currentRecipeText"/>; clears any draft.</summary>
    public void Reset(string currentRecipeText)
    {
        // A null manual is kept as empty text so later comparisons and the amend call never see
        // null.
        CurrentRecipeText = currentRecipeText ?? "";
        ProposedRecipeText = null;
        ProposalBaseRecipeText = null;
        _pendingCredentials.Clear();
        _transcript.Clear();
    }

    /// <summary>
    /// Drop the draft and return to the current manual.
    /// </summary>
    public void DiscardProposal()
    {
        ProposedRecipeText = null;
        ProposalBaseRecipeText = null;
        _pendingCredentials.Clear();
    }

    /// <summary>
    /// Everything a session must remember across calls — the draft, its
    /// transcript, the pending credentials, and the manual the draft was based on.
    /// <see cref="Restore"/> is the inverse.
    /// </summary>
    public InstructionChatSessionState ExportState() => new(
        ProposedRecipeText,
        _transcript.ToList(),
        _pendingCredentials.ToList(),
        ProposalBaseRecipeText);

    /// <summary>
    /// Rebuild a session over <paramref name="currentRecipeText"/> from previously
    /// exported state. A draft is only restored if it still differs from the
    /// manual and was based on this same manual.
    /// </summary>
    public void Restore(string currentRecipeText, InstructionChatSessionState state)
    {
        // Reset first, so nothing from the previous session survives a restore.
        Reset(currentRecipeText);
        foreach (var turn in state.Transcript ?? Array.Empty<InstructionChatMessage>())
        {
            // Null or blank turns are dropped rather than restored.
            if (!string.IsNullOrWhiteSpace(turn?.Text)) _transcript.Add(turn);
        }

        // Credentials come back even when the draft is rejected below. Duplicate names collapse to
        // the last one.
        AccumulateCredentials(state.PendingCredentials ?? Array.Empty<InstructionCredential>());

        var draft = state.ProposedRecipeText;
        // A draft that matches the manual, ignoring line endings and outer whitespace, would offer
        // nothing to apply.
        if (string.IsNullOrWhiteSpace(draft) || SameRecipe(draft, CurrentRecipeText)) return;

        var baseline = state.ProposalBaseRecipeText;
        // If the manual has changed since the draft was started, the draft is dropped. The
        // transcript and credentials are still kept.
        if (baseline == null || !SameRecipe(baseline, CurrentRecipeText)) return;

        ProposedRecipeText = draft;
        ProposalBaseRecipeText = baseline;
    }

    /// <summary>
    /// One turn of the conversation:
    ///
    ///   1. pull anything that looks like a credential out of the text, so the
    ///      raw value never reaches the model;
    ///   2. hand the model the draft manual plus the conversation and the
    ///      sanitized request, and read back a rewrite, a reply, and any open
    ///      questions;
    ///   3. detect capability gaps in the manual as it now stands;
    ///   4. keep the rewrite as a DRAFT — the current manual is untouched until
    ///      <see cref="ApplyProposalAsync"/> is called.
    /// </summary>
    public async Task<InstructionChatTurn> HandleUserMessageAsync(string rawText, CancellationToken ct = default)
    {
        var extraction = ExtractSecrets(rawText ?? "");
        // Captured credentials are kept even if this turn returns early or the amend call fails.
        AccumulateCredentials(extraction.Credentials);

        var sanitized = extraction.SanitizedText ?? "";
        var acknowledgement = BuildAcknowledgement(extraction);

        // A message that held only a secret still goes on to the model, so the manual can be
        // edited to reference it.
        if (string.IsNullOrWhiteSpace(sanitized) && extraction.Credentials.Count == 0)
        {
            return Turn(sanitized, acknowledgement, "", Array.Empty<string>(),
                false, Array.Empty<string>(),
                "Say what the agent should do differently, or paste the instructions to follow.");
        }

        // Each turn edits the draft when there is one, so successive requests build on each other.
        var baseline = ProposedRecipeText ?? CurrentRecipeText;
        // The copy is taken before this request is added, so priorTurns never includes the current
        // message.
        var turns = _transcript.ToList();

        InstructionAmendment amendment;
        try
        {
            amendment = await AmendAsync(baseline, turns, sanitized, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation propagates. Any other exception, including a
            // cancellation the caller did not request, becomes an error turn.
            throw;
        }
        catch (Exception ex)
        {
            // The request is recorded even on failure, so a retry has the context. No assistant
            // reply is added.
            _transcript.Add(new InstructionChatMessage(true, sanitized));
            return Turn(sanitized, acknowledgement, "", Array.Empty<string>(),
                false,
                await SafeDetectGapsAsync(baseline, ct).ConfigureAwait(false),
                ex.Message);
        }

        _transcript.Add(new InstructionChatMessage(true, sanitized));
        if (!string.IsNullOrWhiteSpace(amendment.Reply))
            _transcript.Add(new InstructionChatMessage(false, amendment.Reply));

        var proposalChanged = false;
        // Whitespace at either end does not count as a change. Unlike SameRecipe, a line-ending
        // difference does.
        if (!string.IsNullOrWhiteSpace(amendment.RecipeText)
            && !string.Equals(amendment.RecipeText.Trim(), baseline.Trim(), StringComparison.Ordinal))
        {
            // The base is captured only when a draft first appears. Later edits keep it until
            // apply or discard clears it.
            ProposalBaseRecipeText ??= CurrentRecipeText;
            ProposedRecipeText = amendment.RecipeText;
            proposalChanged = true;
        }

        // Always re-detect against the draft as it now stands — that both catches
        // gaps introduced by this turn and clears ones an edit just resolved.
        var gaps = await SafeDetectGapsAsync(
            ProposedRecipeText ?? CurrentRecipeText, ct).ConfigureAwait(false);

        // A blank run-now task is reported as null.
        return Turn(sanitized, acknowledgement, amendment.Reply ?? "",
            amendment.Questions ?? Array.Empty<string>(), proposalChanged, gaps, null,
            string.IsNullOrWhiteSpace(amendment.RunNowTask) ? null : amendment.RunNowTask);
    }

    /// <summary>
    /// Record an exchange that asked nothing of the manual. Both sides go into
    /// the transcript without producing a proposal, without touching
    /// <see cref="HasProposal"/>, and without queuing a credential.
    /// </summary>
    public void RecordInformationalExchange(string bossMessage, string assistantReply)
    {
        if (!string.IsNullOrWhiteSpace(bossMessage))
            _transcript.Add(new InstructionChatMessage(true, bossMessage.Trim()));
        if (!string.IsNullOrWhiteSpace(assistantReply))
            _transcript.Add(new InstructionChatMessage(false, assistantReply.Trim()));
    }

    /// <summary>
    /// Commit the draft together with any pending credentials.
    /// </summary>
    public async Task<InstructionApplyOutcome> ApplyProposalAsync(CancellationToken ct = default)
    {
        if (!HasProposal)
            return new InstructionApplyOutcome(false, "Nothing to apply yet — ask for a change first.",
                "no-proposal", null);

        // The draft stays in place until the outcome is known.
        var outcome = await ApplyRecipeAsync(
            ProposedRecipeText!, PendingCredentials, ct).ConfigureAwait(false);

        // Only clear the session once the change is really active. A rejected
        // apply keeps the draft so nothing typed is lost.
        if (outcome.Applied)
        {
            // Prefer the text the apply reports as active. Fall back to the draft when it reports
            // none.
            CurrentRecipeText = outcome.AppliedRecipeText ?? ProposedRecipeText!;
            ProposedRecipeText = null;
            ProposalBaseRecipeText = null;
            _pendingCredentials.Clear();
        }

        return outcome;
    }

    /// <summary>
    /// The comparison ignores CRLF versus LF and leading or trailing whitespace: "a\r\nb \n" equals
    /// "a\nb".
    /// </summary>
    public static bool SameRecipe(string? left, string? right)
        => string.Equals(NormalizeRecipe(left), NormalizeRecipe(right), StringComparison.Ordinal);

    private static string NormalizeRecipe(string? text)
        => (text ?? "").Replace("\r\n", "\n", StringComparison.Ordinal).Trim();

    private void AccumulateCredentials(IReadOnlyList<InstructionCredential> credentials)
    {
        foreach (var credential in credentials)
        {
            // A credential without a name cannot be replaced or referenced, so it is skipped.
            if (string.IsNullOrWhiteSpace(credential.Name)) continue;
            // A later paste with the same name replaces the earlier one.
            _pendingCredentials.RemoveAll(c => string.Equals(c.Name, credential.Name,
                StringComparison.OrdinalIgnoreCase));
            _pendingCredentials.Add(credential);
        }
    }

    /// <summary>
    /// Gap detection is best effort. A failure or a null result yields an empty list, so a turn
    /// never fails because of it.
    /// </summary>
    private async Task<IReadOnlyList<string>> SafeDetectGapsAsync(string recipeText, CancellationToken ct)
    {
        try
        {
            return await DetectCapabilityGapsAsync(recipeText, ct).ConfigureAwait(false)
                   ?? Array.Empty<string>();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// The draft and the credential names are read when the turn is built, so they reflect this
    /// turn's changes.
    /// </summary>
    private InstructionChatTurn Turn(string sanitized, string acknowledgement, string reply,
        IReadOnlyList<string> questions, bool proposalChanged, IReadOnlyList<string> capabilityGaps,
        string? error, string? runNowTask = null)
        => new(
            SanitizedUserText: sanitized,
            Acknowledgement: acknowledgement,
            Reply: reply,
            Questions: questions,
            ProposedRecipeText: ProposedRecipeText,
            ProposalChanged: proposalChanged,
            PendingCredentialNames: _pendingCredentials.Select(c => c.Name).ToList(),
            CapabilityGaps: capabilityGaps,
            Error: error,
            RunNowTask: runNowTask);

    /// <summary>
    /// Tells the person which credentials were captured; the values themselves
    /// are never echoed.
    /// </summary>
    private static string BuildAcknowledgement(InstructionExtraction extraction)
    {
        if (extraction.Credentials.Count == 0) return "";
        var names = string.Join(", ", extraction.Credentials.Select(c => c.Name));
        return $"Captured {extraction.Credentials.Count} credential(s) into the locked store " +
               $"({names}) — values never shown to any model; " +
               "the instructions reference them as {{secret:name}}.";
    }
}
