/*
 * Pins down rule objects from several agent areas with small hand-built inputs: work occupancy
 * decisions, business lifecycle transitions and deal outcomes, dispatch allowances, cold-outreach
 * sender domains, the interaction request service over an in-memory store, git argument building,
 * and the harness learning contract and run. Most tests call a static policy directly and compare
 * the returned kind, reason or flag. The interaction and learning tests go through a service or a
 * store and read the stored state back. The learning run works in a fresh temporary directory and
 * deletes it afterwards.
 */
using SydeTor.Agent.Business;
using SydeTor.Agent.BusinessDispatch;
using SydeTor.Agent.Git;
using SydeTor.Agent.Interactions;
using SydeTor.Agent.Outreach;
using SydeTor.HarnessLearning;

namespace SydeTor.Agent.Tests;

public sealed class BusinessRulesTests
{
    /// <summary>
    /// A 64-character value of repeated 'A', used for both hash fields so that identities differ
    /// only in operation, trigger and source.
    /// </summary>
    private static readonly string Hash = new('A', 64);

    /// <summary>
    /// The first two numbers, the two role strings and both hashes are fixed. Only trigger,
    /// operation and source vary between identities in these tests.
    /// </summary>
    private static OperatorWorkOccupancyIdentity Identity(string operation, long trigger, string source)
        => new(1, 2, trigger, operation, "operator", "agent", Hash, Hash, source);

    /// <summary>
    /// Every resource lives in the same "crm" system, so overlap depends only on target and access.
    /// </summary>
    private static OperatorWorkResource Resource(string target, OperatorWorkResourceAccess access) => new("crm", target, access);

    [Fact]
    public void Occupancy_acquires_free_work_joins_its_own_objective_and_defers_on_conflicts()
    {
        // The incoming request writes contact:1. Every existing occupancy below is compared
        // against it.
        var incoming = new OperatorWorkOccupancyRequest(Identity("op-1", 1, "s-1"), true, [Resource("contact:1", OperatorWorkResourceAccess.Write)]);
        var objective = Guid.NewGuid();
        // All existing occupancies share one objective id, so a join can be checked by comparing
        // ObjectiveId.
        OperatorWorkOccupancyExisting Existing(OperatorWorkOccupancyIdentity identity, OperatorWorkOccupancyState state, params OperatorWorkResource[] resources)
            => new(identity, objective, true, resources, state);

        // With no existing occupancy the work is free, and a new occupancy is acquired.
        Assert.Equal(OperatorWorkOccupancyDecisionKind.AcquireNewOccupancy, OperatorWorkOccupancyPolicy.Decide(incoming, []).Kind);
        // Same identity, same resources and a quiescent retained state: the decision joins the
        // existing objective and returns its id.
        var own = OperatorWorkOccupancyPolicy.Decide(incoming, [Existing(incoming.Identity, OperatorWorkOccupancyState.QuiescentRetained, incoming.Resources.ToArray())]);
        Assert.Equal((OperatorWorkOccupancyDecisionKind.JoinOwnObjective, (Guid?)objective), (own.Kind, own.ObjectiveId));
        // Another work writing the same target blocks; two reads of one target do not.
        var other = Identity("op-2", 2, "s-2");
        Assert.Equal(OperatorWorkOccupancyReason.OverlappingResource, OperatorWorkOccupancyPolicy.Decide(incoming,
            [Existing(other, OperatorWorkOccupancyState.QuiescentRetained, Resource("contact:1", OperatorWorkResourceAccess.Read))]).Reason);
        var reader = incoming with { Resources = [Resource("contact:1", OperatorWorkResourceAccess.Read)] };
        Assert.Equal(OperatorWorkOccupancyDecisionKind.AcquireNewOccupancy, OperatorWorkOccupancyPolicy.Decide(reader,
            [Existing(other, OperatorWorkOccupancyState.QuiescentRetained, Resource("contact:1", OperatorWorkResourceAccess.Read))]).Kind);
        // A live lease held by another work defers the request even though its target, contact:9,
        // does not overlap contact:1.
        Assert.Equal(OperatorWorkOccupancyReason.LiveLease, OperatorWorkOccupancyPolicy.Decide(incoming,
            [Existing(other, OperatorWorkOccupancyState.LiveLease, Resource("contact:9", OperatorWorkResourceAccess.Read))]).Reason);
        // The same identity with another footprint is drift, and an unknown state never admits a join.
        Assert.Equal(OperatorWorkOccupancyReason.IdentityDrift, OperatorWorkOccupancyPolicy.Decide(incoming,
            [Existing(incoming.Identity, OperatorWorkOccupancyState.QuiescentRetained, Resource("contact:2", OperatorWorkResourceAccess.Write))]).Reason);
        // The state is Unknown even though identity and resources match exactly, which is the case
        // that would otherwise be a join.
        Assert.Equal(OperatorWorkOccupancyReason.UnknownExisting, OperatorWorkOccupancyPolicy.Decide(incoming,
            [Existing(incoming.Identity, OperatorWorkOccupancyState.Unknown, incoming.Resources.ToArray())]).Reason);
    }

    [Fact]
    public void Lifecycle_transitions_follow_the_table_and_outcomes_follow_the_disposition()
    {
        // Only single pairs are checked. Qualified to Proposed and Retained to Suppressed are
        // allowed, while New cannot jump straight to ConfirmedSale.
        Assert.True(BusinessLifecycleRules.CanTransition(BusinessDisposition.Qualified, BusinessDisposition.Proposed));
        Assert.False(BusinessLifecycleRules.CanTransition(BusinessDisposition.New, BusinessDisposition.ConfirmedSale));
        Assert.True(BusinessLifecycleRules.CanTransition(BusinessDisposition.Retained, BusinessDisposition.Suppressed));
        // Delivering counts as won, Declined as lost, and Proposed as still open.
        Assert.Equal(BusinessDealOutcome.Won, BusinessLifecycleRules.DealOutcome(BusinessDisposition.Delivering));
        Assert.Equal(BusinessDealOutcome.Lost, BusinessLifecycleRules.DealOutcome(BusinessDisposition.Declined));
        Assert.Equal(BusinessDealOutcome.Open, BusinessLifecycleRules.DealOutcome(BusinessDisposition.Proposed));
    }

    [Fact]
    public void Dispatch_allowance_needs_room_for_one_more_send_and_the_whole_cost()
    {
        // The limits are 5, 5, 5, 1 and a cost cap of 10. The usage records below fill the same
        // positions.
        var limits = new BusinessDispatchAllowances(5, 5, 5, 1, 10m);
        // Counts of 4 leave room for one more send, and 7.5 + 2.5 = 10 exactly meets the cap, so
        // equality fits. With 2.51 the total is 10.01, which fails.
        Assert.True(BusinessDispatchContract.FitsAllowance(limits, new(4, 4, 4, 0, 7.5m), 2.5m));
        Assert.False(BusinessDispatchContract.FitsAllowance(limits, new(4, 4, 4, 0, 7.5m), 2.51m));
        // The fourth count already stands at 1 against a limit of 1, so even a free send does not
        // fit.
        Assert.False(BusinessDispatchContract.FitsAllowance(limits, new(4, 4, 4, 1, 0m), 0m));
        // A ContactDaily limit of 0 refuses a send with nothing used yet, because one more send
        // would be 1 > 0.
        Assert.False(BusinessDispatchContract.FitsAllowance(limits with { ContactDaily = 0 }, new(0, 0, 0, 0, 0m), 0m));
    }

    [Fact]
    public void Cold_outreach_never_sends_from_the_primary_domain_its_subdomains_or_freemail()
    {
        // A different domain is allowed. The primary itself, a subdomain of it and a freemail
        // domain are refused.
        Assert.True(ColdOutreachPolicies.ValidateSecondaryDomain("getacme.com", "acme.com").IsAllowed);
        Assert.False(ColdOutreachPolicies.ValidateSecondaryDomain("acme.com", "acme.com").IsAllowed);
        Assert.False(ColdOutreachPolicies.ValidateSecondaryDomain("mail.acme.com", "acme.com").IsAllowed);
        Assert.False(ColdOutreachPolicies.ValidateSecondaryDomain("gmail.com", "acme.com").IsAllowed);
        // A sender mailbox on the primary domain is refused as well.
        Assert.False(ColdOutreachPolicies.ValidateSenderMailboxAgainstPrimary("sales@acme.com", "acme.com").IsAllowed);
    }
}

public sealed class InteractionsRulesTests
{
    /// <summary>
    /// Builds a blocking approval request. Only partition and caller id vary, so a repeated caller
    /// id in one partition denotes the same request.
    /// </summary>
    private static InteractionRequestCreate Create(string partition, string caller) => new()
    {
        PartitionKey = partition, CallerRequestId = caller, Kind = InteractionRequestKind.Approval, IsBlocking = true,
        Title = "Send the quote?", Prompt = "Approve sending the quote.", OwnerKind = "agent", OwnerId = "a1",
    };

    [Fact]
    public async Task Interaction_service_stays_in_its_partition_and_completes_once()
    {
        // Both services in this test share this store, so the last assertion reads the same data
        // through another partition.
        var store = new InMemoryInteractionRequestStore();
        var service = new InteractionRequestService(store, "default");
        // A service bound to "default" refuses to create a request in partition "other".
        await Assert.ThrowsAsync<ArgumentException>(() => service.CreateAsync(Create("other", "c1")));

        var created = await service.CreateAsync(Create("default", "c1"));
        // Creating again with the same caller id returns the very same instance, not a second
        // request.
        Assert.Same(created, await service.CreateAsync(Create("default", "c1")));
        var approval = new InteractionRequestCompletion { Kind = InteractionResolutionKind.Approved, Actor = "owner" };
        var done = await service.CompleteAsync(created.InteractionId, approval);
        Assert.Equal(InteractionRequestState.Resolved, done.State);
        // Completion moves the cursor past the creation cursor. Reading changes from the default
        // start later returns two items.
        Assert.True(done.Cursor > created.Cursor);
        // A repeated equivalent completion is a no-op; a different one is refused.
        Assert.Equal(done, await service.CompleteAsync(created.InteractionId, approval));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.CompleteAsync(created.InteractionId, approval with { Kind = InteractionResolutionKind.Denied }));
        Assert.Empty(await service.ListPendingAsync());
        var page = await service.ReadChangesAsync(default);
        Assert.Equal(2, page.Items.Count);
        // A service for another partition over the same store cannot see the request.
        Assert.Null(await new InteractionRequestService(store, "other").GetAsync(created.InteractionId));
    }

    [Fact]
    public async Task Queued_chat_updates_carrying_a_credential_are_refused()
    {
        var service = new InteractionRequestService(new InMemoryInteractionRequestStore(), "default");
        // The prompt carries text shaped like an API key, and a queued chat update containing it
        // is refused with a dedicated exception.
        var queued = Create("default", "q1") with { Kind = InteractionRequestKind.QueuedChatUpdate, Prompt = "use api key: sk-abcdefghijklmnopqrstuvwxyz" };
        await Assert.ThrowsAsync<QueuedChatCredentialException>(() => service.CreateAsync(queued));
        // A placeholder reference to a secret, in place of its value, is accepted.
        Assert.NotNull(await service.CreateAsync(queued with { Prompt = "use the key {{secrets.API_KEY}}" }));
    }
}

public sealed class GitInvocationRulesTests
{
    [Fact]
    public void Repository_drivers_are_disabled_before_the_subcommand_and_unsafe_names_are_refused()
    {
        // Driver names arrive as one NUL-separated list. Each becomes an empty override, LFS
        // filters also get required=false, and no override appears twice.
        var overrides = GitInvocation.RepositoryDriverOverrides("filter.lfs.clean\0diff.pdf.textconv\0filter.lfs.smudge\0", "/repo");
        Assert.Contains("filter.lfs.clean=", overrides);
        Assert.Contains("filter.lfs.required=false", overrides);
        Assert.Contains("diff.pdf.textconv=", overrides);
        Assert.Equal(overrides.Count, overrides.Distinct().Count());

        // The caller's own -c pair and subcommand come after the overrides, which is why the
        // overrides lead the argument list.
        var arguments = GitInvocation.Arguments(["-c", "core.longpaths=true", "diff", "--stat"], overrides);
        Assert.Equal(["-c", "filter.lfs.clean="], arguments.Take(2));
        var diff = arguments.ToList().IndexOf("diff");
        // From the subcommand on, diff gets --no-ext-diff and --no-textconv inserted before the
        // caller's --stat.
        Assert.Equal(["diff", "--no-ext-diff", "--no-textconv", "--stat"], arguments.Skip(diff));
        // add counts as running repository drivers even behind a leading -c pair, while rev-parse
        // does not.
        Assert.True(GitInvocation.RunsRepositoryDrivers(["-c", "x=y", "add", "-A"]));
        Assert.False(GitInvocation.RunsRepositoryDrivers(["rev-parse", "HEAD"]));
        // A driver name containing an equals sign throws instead of producing an override.
        Assert.Throws<GitConfigurationRefusedException>(() => GitInvocation.RepositoryDriverOverrides("filter.a=b.clean\0", "/repo"));
        // Passing null yields a change set whose GIT_DIR entry reads as null.
        Assert.Null(GitInvocation.EnvironmentChanges(null)["GIT_DIR"]);
    }
}

public sealed class HarnessLearningRulesTests
{
    /// <summary>
    /// Answer maps each prompt to a reply, every reply reports the same token count, and Calls
    /// counts the invocations.
    /// </summary>
    private sealed class ScriptedModel(Func<string, string> answer, long tokens = 10) : IHarnessLearningModel
    {
        public int Calls;
        public string Identity => "scripted";
        public Task<LearningModelReply> CompleteAsync(string prompt, CancellationToken ct)
        {
            Calls++;
            return Task.FromResult(new LearningModelReply(answer(prompt), tokens, null));
        }
    }

    /// <summary>
    /// Finds the suite case whose Source appears in the prompt and returns its expected value as
    /// JSON, which is the correct answer. First throws if no case matches.
    /// </summary>
    private static string Expected(string prompt)
    {
        var item = StructuredPreparationContract.Suite.First(c => prompt.Contains(c.Source));
        return System.Text.Json.JsonSerializer.Serialize(item.Expected);
    }

    [Fact]
    public void Preparation_accepts_only_the_requested_keys_with_literal_source_values()
    {
        string[] fields = ["invoice", "due_date"];
        const string source = "Invoice INV-7 is open.";
        // Exactly the requested keys must appear, and a string value must occur literally in the
        // source. INV-8 fails that test, and a missing or extra key fails too.
        Assert.True(StructuredPreparationContract.Verify("{\"invoice\":\"INV-7\",\"due_date\":null}", source, fields));
        Assert.False(StructuredPreparationContract.Verify("{\"invoice\":\"INV-8\",\"due_date\":null}", source, fields));
        Assert.False(StructuredPreparationContract.Verify("{\"invoice\":\"INV-7\"}", source, fields));
        Assert.False(StructuredPreparationContract.Verify("{\"invoice\":\"INV-7\",\"due_date\":null,\"x\":null}", source, fields));
        // JSON wrapped in a markdown code fence is rejected even though the object inside is
        // correct.
        Assert.False(StructuredPreparationContract.Verify("```json\n{\"invoice\":\"INV-7\",\"due_date\":null}\n```", source, fields));
        // Duplicate field names make the prompt builder throw.
        Assert.Throws<ArgumentException>(() => StructuredPreparationContract.Prompt(source, ["a", "a"]));
    }

    [Fact]
    public async Task A_learning_run_activates_a_strictly_better_strategy_and_a_stopped_run_changes_nothing()
    {
        // A unique temporary directory per run keeps this test's state apart from any other run.
        var root = Path.Combine(Path.GetTempPath(), "sydetor-harness-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            var store = new FileHarnessLearningState(root);
            var options = new HarnessLearningOptions();
            // Only the "verbatim" instructions get exact answers.
            var model = new ScriptedModel(prompt => prompt.Contains("character for character") ? Expected(prompt) : "{}");
            // A single tick runs the whole evaluation against the scripted model.
            var report = await new AutomaticHarnessLearning(store, "p", options, () => true).TickAsync(model, CancellationToken.None);
            Assert.Null(report.StopReason);
            Assert.Equal("verbatim", report.RecommendedRevisionId);
            var state = await store.ReadAsync(CancellationToken.None);
            Assert.Equal("verbatim", state.ActiveStrategy);
            // The stored environment hash equals what EnvironmentHash computes from the model, a
            // null value and the options.
            Assert.Equal(AutomaticHarnessLearning.EnvironmentHash(model, null, options), state.EnvironmentHash);

            // Over budget after the first call: the run stops, recommends nothing and keeps the strategy.
            var tight = new HarnessLearningOptions { MaxTokensPerRun = 5 };
            // This model answers every prompt correctly, so only the budget can keep it from
            // recommending a strategy.
            var stopped = await new AutomaticHarnessLearning(store, "p", tight, () => true).TickAsync(new ScriptedModel(Expected), CancellationToken.None);
            Assert.Equal(("token-budget", (string?)null), (stopped.StopReason, stopped.RecommendedRevisionId));
            Assert.Equal("verbatim", (await store.ReadAsync(CancellationToken.None)).ActiveStrategy);
        }
        finally
        {
            // Recursive delete in finally, so a failed assertion does not leave the state
            // directory behind.
            Directory.Delete(root, true);
        }
    }
}
