/*
 * Unit tests for the continual-objective rules. They cover the state machine that turns an
 * acceptance verdict into the next status, the in-memory store's claim, lease and transition
 * checks, and the verification-candidate policy. They also cover the acceptance service's
 * pre-audit filters and strict audit parser, and the playbook and goal parsing helpers. The
 * state-machine tests use a clock frozen at one instant so scheduled times compare exactly, and
 * the acceptance tests send the audit to a FakeChatServer through PinnedAuditRoute. Each test
 * builds its own machine, store or host, so no state carries between tests.
 */
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Agent.Communication;
using SydeTor.Agent.Continual;
using SydeTor.Agent.Playbooks;

namespace SydeTor.Agent.Tests;

public sealed class ContinualStateMachineTests
{
    /// <summary>
    /// The single instant FixedClock returns; since the machine is given that clock, an expected
    /// retry time can be written as Now plus a backoff and compared exactly.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    private sealed class FixedClock : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>
    /// The default threshold of 20 keeps no-progress escalation out of tests that don't exercise
    /// it, while a test passing 2 reaches attention after a short run of repeats.
    /// </summary>
    private static ContinualObjectiveStateMachine Machine(int attentionThreshold = 20) =>
        new(new FixedClock(), new ContinualObjectiveOptions { NoProgressAttentionThreshold = attentionThreshold });

    /// <summary>
    /// A fresh in-progress objective with a new id on every call; tests derive variants with
    /// `with`, so only the fields under test differ.
    /// </summary>
    private static ContinualObjectiveSnapshot Snapshot() => new()
    {
        Id = Guid.NewGuid(),
        Surface = "tests",
        PartitionKey = "p",
        IdempotencyKey = "k",
        ConversationId = "c",
        ExecutorKey = "fixed",
        ObjectiveText = "Write the report.",
        ObjectiveSummary = "Report",
        Authority = ContinualObjectiveAuthority.UserRequested("user-1"),
        Status = ContinualObjectiveStatus.InProgress,
    };

    [Fact]
    public void Repeated_output_on_retry_counts_as_no_progress_and_escalates_to_attention()
    {
        // With a threshold of 2, one earlier no-progress count plus one more repeat is enough to
        // escalate.
        var machine = Machine(attentionThreshold: 2);
        var retry = new ContinualAcceptanceVerdict(ContinualAcceptanceOutcome.Retry, "Not done.");
        // First attempt: the snapshot has no stored fingerprint, so nothing repeats, the counter
        // stays 0 and the retry is due at Now plus the backoff for count 0.
        var first = machine.FromVerdict(Snapshot(), "same text", retry);
        Assert.Equal(ContinualObjectiveStatus.RetryScheduled, first.Status);
        Assert.Equal(0, first.ConsecutiveNoProgress);
        Assert.Equal(Now + machine.RetryBackoff(0), first.NextAttemptAtUtc);

        // Seeds the snapshot with the fingerprint the first call produced and a count of 1, as if
        // that output had already been stored once before.
        var repeated = Snapshot() with { LastOutputFingerprint = first.LastOutputFingerprint, ConsecutiveNoProgress = 1 };
        // The same text gives the same fingerprint, so the count goes from 1 to 2, meets the
        // threshold of 2 and turns the retry into AttentionRequired.
        var second = machine.FromVerdict(repeated, "same text", retry);
        Assert.Equal(2, second.ConsecutiveNoProgress);
        Assert.Equal(ContinualObjectiveStatus.AttentionRequired, second.Status);

        // Different output from the same seeded snapshot resets the count to 0, so a changed
        // answer counts as progress and only schedules a retry.
        var changed = machine.FromVerdict(repeated, "new text", retry);
        Assert.Equal(0, changed.ConsecutiveNoProgress);
        Assert.Equal(ContinualObjectiveStatus.RetryScheduled, changed.Status);
    }

    [Fact]
    public void Recorded_blockers_override_a_delivered_verdict_and_holds_keep_the_saved_output()
    {
        var machine = Machine();
        // A recorded constraint conflict on the snapshot; the Delivered verdict below must not
        // complete the objective past it.
        var conflict = Snapshot() with
        {
            ConstraintConflict = new MissionConstraintConflict("user", "keep the file", [], null, "The file must not change."),
        };
        // Even with a Delivered verdict the result is Failed with no next attempt, and the
        // conflict's message is carried into LastFailure.
        var failed = machine.FromVerdict(conflict, "done", ContinualAcceptanceVerdict.Delivered);
        Assert.Equal(ContinualObjectiveStatus.Failed, failed.Status);
        Assert.Null(failed.NextAttemptAtUtc);
        Assert.Contains("The file must not change.", failed.LastFailure);

        // Stored output, fingerprint and counter that the hold below must leave untouched.
        var saved = Snapshot() with { LastOutput = "saved", LastOutputFingerprint = "abc", ConsecutiveNoProgress = 3 };
        // A closed audit hold with different new output yields Uncertain while keeping the saved
        // output, its fingerprint and the count of 3, and marks the verification candidate for
        // retention.
        var hold = machine.FromVerdict(saved, "other", new ContinualAcceptanceVerdict(ContinualAcceptanceOutcome.ClosedAuditHold, "held"));
        Assert.Equal(ContinualObjectiveStatus.Uncertain, hold.Status);
        Assert.Equal("saved", hold.LastOutput);
        Assert.Equal("abc", hold.LastOutputFingerprint);
        Assert.Equal(3, hold.ConsecutiveNoProgress);
        Assert.True(hold.RetainVerificationCandidate);

        // Completed is terminal; RetryScheduled is not, since such an objective becomes due again.
        Assert.True(ContinualObjectiveStateMachine.IsTerminal(ContinualObjectiveStatus.Completed));
        Assert.False(ContinualObjectiveStateMachine.IsTerminal(ContinualObjectiveStatus.RetryScheduled));
    }
}

public sealed class ContinualStoreTests
{
    [Fact]
    public async Task Claims_need_the_current_version_and_transitions_need_the_lease_and_the_expected_candidate()
    {
        // Walks the store's guards in order: create, join by idempotency key, claim at a version,
        // then a transition checked against both the lease and the expected candidate.
        var store = new InMemoryContinualObjectiveStore();
        var now = DateTimeOffset.UtcNow;
        var created = await store.CreateOrJoinAsync(ContinualRegistrationTests.Start("Write the report."), now);
        // A second start carrying the first one's idempotency key joins the existing objective
        // instead of creating another.
        var joined = await store.CreateOrJoinAsync(ContinualRegistrationTests.Start("Write the report.") with { IdempotencyKey = created.IdempotencyKey }, now);
        Assert.Equal(created.Id, joined.Id);

        // A claim quoting a version other than the current one is refused with null.
        Assert.Null(await store.TryClaimAsync(created.Id, created.Version + 5, "w", now, now.AddMinutes(1)));
        // Claiming at the current version returns a lease that carries a token and the claimed
        // version.
        var lease = await store.TryClaimAsync(created.Id, created.Version, "w", now, now.AddMinutes(1));
        Assert.NotNull(lease);
        // While that lease is held, a second worker quoting the same version is refused.
        Assert.Null(await store.TryClaimAsync(created.Id, lease!.ClaimedVersion, "other", now, now.AddMinutes(1)));

        var current = (await store.GetAsync(created.Id))!;
        // A retry transition whose next attempt is five seconds after now, which is what later
        // makes it due.
        var transition = new ContinualObjectiveTransition(ContinualObjectiveStatus.RetryScheduled, now, now, now.AddSeconds(5),
            "out", "retry", "fp", "retry", 0);
        // A token that isn't the lease's is refused.
        Assert.False(await store.ApplyTransitionAsync(created.Id, "not-the-lease", transition));
        // The right token is still refused when the expected candidate differs from the stored
        // one.
        Assert.False(await store.ApplyTransitionAsync(created.Id, lease.Token, transition with
        {
            ExpectedVerificationCandidate = new ContinualVerificationExpectation("another-candidate"),
        }));
        // Only the lease token together with the expectation built from the current snapshot is
        // applied.
        Assert.True(await store.ApplyTransitionAsync(created.Id, lease.Token, transition with
        {
            ExpectedVerificationCandidate = ContinualVerificationCandidatePolicy.Expect(current),
        }));
        // Nothing is due at +1 s and exactly the objective is due at +6 s, so the transition's
        // scheduled time governs when it is due.
        Assert.Empty(await store.GetDueAsync(now.AddSeconds(1), 10));
        Assert.Single(await store.GetDueAsync(now.AddSeconds(6), 10));
    }

    [Fact]
    public async Task A_retried_start_joins_its_objective_even_with_spaces_around_the_conversation_and_executor()
    {
        var store = new InMemoryContinualObjectiveStore();
        // Conversation and executor keys padded with spaces; repeating the identical start must
        // still resolve to the same objective id.
        var start = ContinualRegistrationTests.Start("Write the report.") with { ConversationId = " conversation-1 ", ExecutorKey = "fixed " };
        var created = await store.CreateOrJoinAsync(start, DateTimeOffset.UtcNow);

        Assert.Equal(created.Id, (await store.CreateOrJoinAsync(start, DateTimeOffset.UtcNow)).Id);
    }

    [Fact]
    public void A_saved_candidate_matches_only_its_own_output()
    {
        // A snapshot with no verification candidate; a candidate is then created from it for one
        // exact output.
        var snapshot = new ContinualObjectiveSnapshot
        {
            Id = Guid.NewGuid(), Surface = "s", PartitionKey = "p", IdempotencyKey = "k", ConversationId = "c",
            ExecutorKey = "e", ObjectiveText = "t", ObjectiveSummary = "t",
            Authority = ContinualObjectiveAuthority.UserRequested("user-1"),
        };
        var withCandidate = snapshot with { VerificationCandidate = ContinualVerificationCandidatePolicy.Create(snapshot, "result", DateTimeOffset.UtcNow) };
        // Matches requires the exact output text: a trailing space fails, as does a snapshot whose
        // objective text changed after the candidate was made, or one that has no candidate.
        Assert.True(ContinualVerificationCandidatePolicy.Matches(withCandidate, "result"));
        Assert.False(ContinualVerificationCandidatePolicy.Matches(withCandidate, "result "));
        Assert.False(ContinualVerificationCandidatePolicy.Matches(withCandidate with { ObjectiveText = "changed" }, "result"));
        Assert.False(ContinualVerificationCandidatePolicy.Matches(snapshot, "result"));
        // The hash of a one-character input is 64 characters long.
        Assert.Equal(64, ContinualVerificationCandidatePolicy.Hash("x").Length);
    }
}

public sealed class ContinualAcceptanceTests
{
    /// <summary>
    /// Serves the same reply to every request and evaluates the request against it.
    /// </summary>
    private static async Task<ContinualAcceptanceVerdict> EvaluateAsync(string reply, ContinualAcceptanceRequest request)
    {
        using var server = new FakeChatServer((_, _) => (200, FakeChatServer.Text(reply)));
        return await EvaluateAsync(server, request);
    }

    /// <summary>
    /// Provider is set only after the host is built, because ProviderName exists only once
    /// AgentHost has registered the fake server's provider.
    /// </summary>
    private static async Task<ContinualAcceptanceVerdict> EvaluateAsync(FakeChatServer server, ContinualAcceptanceRequest request)
    {
        var route = new PinnedAuditRoute();
        using var host = new AgentHost(server, services =>
        {
            services.AddSydeTorContinualAgent();
            services.AddSingleton<IContinualAcceptanceRouteAuthority>(route);
        });
        route.Provider = host.ProviderName;
        using var scope = host.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IContinualObjectiveAcceptanceService>().EvaluateAsync(request);
    }

    private static ContinualAcceptanceRequest Request(string objective, string output, bool effects = false) =>
        new(Guid.NewGuid(), objective, output, [], effects);

    [Fact]
    public async Task Blank_output_or_a_written_out_tool_call_never_reaches_the_audit()
    {
        // Counts requests that reach the server, to show the cases below are decided without any
        // audit call.
        var calls = 0;
        using var server = new FakeChatServer((_, _) => { calls++; return (200, FakeChatServer.Text("{}")); });
        // Whitespace-only output gives VerificationUnavailable, flagged as evaluation unavailable.
        var blank = await EvaluateAsync(server, Request("Send the invoice.", "  ", effects: true));
        Assert.Equal(ContinualAcceptanceOutcome.VerificationUnavailable, blank.Outcome);
        Assert.True(blank.EvaluationUnavailable);

        // Output that is only a written-out tool call gives Retry; with calls still at 0, both
        // cases were decided before any model request.
        var fragment = await EvaluateAsync(server, Request("Send the invoice.", "tool_call({\"to\":\"a\"})"));
        Assert.Equal(ContinualAcceptanceOutcome.Retry, fragment.Outcome);
        Assert.Equal(0, calls);
    }

    [Fact]
    public async Task The_audit_reply_decides_only_when_it_keeps_the_strict_contract()
    {
        // A delivered verdict with the disposition waiting_for_input becomes NeedsUserHelp, not
        // completion.
        var waiting = await EvaluateAsync(ContinualRegistrationTests.Audit("delivered", "waiting_for_input"),
            Request("Book the venue for Friday.", "The venue needs your signature before it can be booked."));
        Assert.Equal(ContinualAcceptanceOutcome.NeedsUserHelp, waiting.Outcome);

        // A reply that omits hostDisposition is VerificationUnavailable, not Delivered.
        var noDisposition = await EvaluateAsync(
            "{\"verdict\":\"delivered\",\"reason\":\"ok\",\"evidenceReferences\":[],\"observedReceiptReferences\":[]}",
            Request("Book the venue for Friday.", "Booked."));
        Assert.Equal(ContinualAcceptanceOutcome.VerificationUnavailable, noDisposition.Outcome);

        // Free text that isn't JSON gives Retry with EvaluationUnavailable set.
        var malformed = await EvaluateAsync("Looks good to me!", Request("Book the venue for Friday.", "Booked."));
        Assert.Equal(ContinualAcceptanceOutcome.Retry, malformed.Outcome);
        Assert.True(malformed.EvaluationUnavailable);
    }

    [Fact]
    public void The_strict_audit_parser_refuses_extra_repeated_or_wrapped_fields()
    {
        // A minimal reply the parser accepts; hostDisposition is absent, so present comes back
        // false.
        const string valid = "{\"verdict\":\"retry\",\"reason\":\"r\",\"evidenceReferences\":[],\"observedReceiptReferences\":[]}";
        Assert.True(ContinualDeliveryAuditProtocol.TryParseStrictPhysicalResponse(valid, out var audit, out var present));
        Assert.Equal("retry", audit!.Verdict);
        Assert.False(present);
        // Each variant breaks the contract in one way and must be refused: an extra field, a
        // repeated reason key, a Markdown code fence, and a whitespace-only reason.
        Assert.False(ContinualDeliveryAuditProtocol.TryParseStrictPhysicalResponse(valid.Replace("}", ",\"extra\":1}"), out _, out _));
        Assert.False(ContinualDeliveryAuditProtocol.TryParseStrictPhysicalResponse(valid.Replace("\"reason\":\"r\"", "\"reason\":\"r\",\"reason\":\"s\""), out _, out _));
        Assert.False(ContinualDeliveryAuditProtocol.TryParseStrictPhysicalResponse("```json\n" + valid + "\n```", out _, out _));
        Assert.False(ContinualDeliveryAuditProtocol.TryParseStrictPhysicalResponse(valid.Replace("\"r\"", "\" \""), out _, out _));
    }

    [Fact]
    public void Questions_are_information_requests_and_instructions_are_not()
    {
        // Questions count as information requests, including ones with a dotted word or two joined
        // clauses; an imperative and a blank string do not.
        Assert.True(ContinualObjectiveRequestForm.IsInformationRequest("What is the capital of France?"));
        Assert.True(ContinualObjectiveRequestForm.IsInformationRequest("Is the build green and are the tests passing?"));
        Assert.True(ContinualObjectiveRequestForm.IsInformationRequest("What is Node.js?"));
        Assert.False(ContinualObjectiveRequestForm.IsInformationRequest("Fix the login bug and deploy it."));
        Assert.False(ContinualObjectiveRequestForm.IsInformationRequest("   "));
    }
}

public sealed class PlaybookAndGoalRulesTests
{
    [Fact]
    public void Playbook_policies_keep_ids_paths_links_and_answers_safe()
    {
        // Ids must be lower-case kebab form, and paths must start with a single slash and contain
        // no .. segment.
        Assert.Matches(PlaybookPolicies.KebabIdRegex(), "cold-outreach-2");
        Assert.DoesNotMatch(PlaybookPolicies.KebabIdRegex(), "Cold_Outreach");
        Assert.True(PlaybookPolicies.IsSafeRelativeAppPath("/business/outreach?tab=1"));
        Assert.False(PlaybookPolicies.IsSafeRelativeAppPath("//evil.example/x"));
        Assert.False(PlaybookPolicies.IsSafeRelativeAppPath("/a/../b"));
        Assert.False(PlaybookPolicies.IsSafeRelativeAppPath("business"));
        // CombineOrigin keeps only the origin of the base URL and appends the path, and it returns
        // null for a javascript: base.
        Assert.Equal("https://crm.example.com/settings/data-providers",
            PlaybookPolicies.CombineOrigin("https://crm.example.com/app/home", "/settings/data-providers"));
        Assert.Null(PlaybookPolicies.CombineOrigin("javascript:alert(1)", "/x"));
        // Answers without a credential-like key pass silently; a key such as ApiKey throws
        // ArgumentException.
        PlaybookPolicies.RefuseCredentialInAnswers(new Dictionary<string, string> { ["region"] = "EU" });
        Assert.Throws<ArgumentException>(() =>
            PlaybookPolicies.RefuseCredentialInAnswers(new Dictionary<string, string> { ["ApiKey"] = "abc" }));
    }

    [Fact]
    public void The_outreach_catalog_builds_and_finds_its_starter_stack()
    {
        // Every starter entry is flagged as default; the entry found by id blocks checkout, has a
        // cost hint and gives a sign-up URL when there is no existing account.
        var starter = OutreachProviderCatalog.StarterStack();
        Assert.NotEmpty(starter);
        Assert.All(starter, spec => Assert.True(spec.IsDefaultStarterStack));
        var cloudflare = OutreachProviderCatalog.FindById("cloudflare");
        Assert.NotNull(cloudflare);
        Assert.True(cloudflare!.BlockCheckout);
        Assert.False(string.IsNullOrWhiteSpace(cloudflare.CostHint));
        Assert.Equal("https://dash.cloudflare.com/sign-up", cloudflare.ResolveBrowserUrl(hasExistingAccount: false));
    }

    [Fact]
    public void Goal_replies_and_mentions_are_parsed_strictly()
    {
        var goal = Guid.NewGuid();
        // A reply envelope for one delivery, placed between the open and close markers after the
        // visible text.
        var envelope = $"{{\"goalId\":\"{goal}\",\"replies\":[{{\"deliveryId\":\"d1\",\"messageId\":\"m1\",\"text\":\"Done.\",\"disposition\":\"replied\"}}]}}";
        // Text before the open marker becomes VisibleText with its trailing newline dropped, and
        // the envelope's goal id round-trips.
        var parsed = GoalFinalReplies.Parse("Finished.\n" + GoalFinalReplies.OpenMarker + envelope + GoalFinalReplies.CloseMarker);
        Assert.True(parsed.Valid);
        Assert.Equal(goal, parsed.Envelope!.GoalId);
        Assert.Equal("Finished.", parsed.VisibleText);
        // The same markers placed after an opening code fence make the parse invalid.
        var fenced = GoalFinalReplies.Parse("```\n" + GoalFinalReplies.OpenMarker + envelope + GoalFinalReplies.CloseMarker);
        Assert.False(fenced.Valid);

        // With replySubject true the Re: prefix is dropped, the @handle and bracketed kind are
        // read, and the rest becomes the text.
        var controls = GoalMessageControls.Parse("Re: @ops [question] is it live?", replySubject: true);
        Assert.Equal("@ops", controls.Handle);
        Assert.Equal(GoalMessageKind.Question, controls.Kind);
        Assert.Equal("is it live?", controls.Text);

        // The fourth argument is the lower-cased name, which is what @web and @ops resolve
        // against.
        GoalContact Contact(string name) => new(Guid.NewGuid(), "c", name, name.ToLowerInvariant(), "/repo", "open", 1);
        var contacts = new[] { Contact("Ops"), Contact("Web") };
        // A known mention resolves with the handle stripped from the text; a handle listed in the
        // third argument, or one no contact has, gives an Error.
        Assert.Equal("hello", GoalMessageRouting.Resolve("@web hello", contacts, []).Text);
        Assert.NotNull(GoalMessageRouting.Resolve("@ops hi", contacts, ["ops"]).Error);
        Assert.NotNull(GoalMessageRouting.Resolve("@nobody hi", contacts, []).Error);
    }
}
