/*
 * Tests pin the rules of several contract types: a work contract's canonical form and hash, the
 * stage order of an improvement ticket, billing request checks and plan pricing, refusal
 * detection, spend accounting and secret checks, and a request budget shared by record copies.
 * Each test builds its values inline and asserts only the outcome of the public call, so a failing
 * case shows which rule moved. No test shares state with another.
 */
using System.Text.Json;
using SydeTor.Abstractions.AgentWork;
using SydeTor.Abstractions.Billing;
using SydeTor.Abstractions.Budgets;
using SydeTor.Abstractions.Crm;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Abstractions.OAuth;
using SydeTor.Abstractions.Security;

namespace SydeTor.Abstractions.Tests;

public class OperatorWorkContractTests
{
    /// <summary>
    /// Clone gives an element that stays usable on its own once the parsed document is no longer in
    /// use, so contracts can keep it after this helper returns.
    /// </summary>
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();

    [Fact]
    public void Canonical_form_and_hash_ignore_key_and_effect_order_and_survive_parse()
    {
        // Both contracts carry the same data, but the parameter keys, at both nesting levels, and
        // the two effects are given in opposite orders.
        var a = OperatorWorkContract.Create("task-1", "Send the invoice", Json("""{"b":1,"a":{"y":2,"x":3}}"""), "crm:1", "receipt",
            [new("mail.send", "send", "inv-1", "ExternalSend"), new("crm.read", "read", "inv-1", "ReadOnly")]);
        var b = OperatorWorkContract.Create("task-1", "Send the invoice", Json("""{"a":{"x":3,"y":2},"b":1}"""), "crm:1", "receipt",
            [new("crm.read", "read", "inv-1", "ReadOnly"), new("mail.send", "send", "inv-1", "ExternalSend")]);

        Assert.Equal(a.CanonicalJson, b.CanonicalJson);
        Assert.Equal(a.Sha256, b.Sha256);
        // Parsing the canonical text back must yield the same hash, so the canonical form has to
        // be a fixed point of parse and re-serialize.
        Assert.Equal(a.Sha256, OperatorWorkContract.Parse(a.CanonicalJson).Sha256);
    }

    [Fact]
    public void Rejects_duplicate_effects_unknown_side_effects_and_unknown_fields()
    {
        var parameters = Json("{}");
        // Both effects share tool, name and target and differ only in side-effect kind, yet they
        // still count as duplicates.
        Assert.Throws<ArgumentException>(() => OperatorWorkContract.Create("t", "o", parameters, "s", "r",
            [new("tool", "e", "x", "ReadOnly"), new("tool", "e", "x", "Exec")]));
        Assert.Throws<ArgumentException>(() => OperatorWorkContract.Create("t", "o", parameters, "s", "r",
            [new("tool", "e", "x", "Teleport")]));
        // A line break in the objective is refused even with no effects at all.
        Assert.Throws<ArgumentException>(() => OperatorWorkContract.Create("t", "line\nbreak", parameters, "s", "r", []));

        var valid = OperatorWorkContract.Create("t", "o", parameters, "s", "r", []).CanonicalJson;
        // Inserting at index 1 puts an unknown field straight after the opening brace, so
        // everything else stays valid and only the extra field can cause the rejection.
        var extra = valid.Insert(1, "\"extra\":1,");
        Assert.Throws<ArgumentException>(() => OperatorWorkContract.Parse(extra));
    }
}

public class ImprovementTicketPolicyTests
{
    private static readonly ImprovementReport Report = new("Crash", "fp", "works", "crashes", "open it", "no crash", "app", "1.0");
    /// <summary>
    /// Passed as the change revision at 227, where the Validated stage needs one.
    /// </summary>
    private const string Commit = "0123456789abcdef0123456789abcdef01234567";

    [Fact]
    public void Follows_the_repair_lifecycle_to_verified()
    {
        // Each advance names the revision it expects, equal to the ticket's current one, and each
        // success raises the revision by one: 0, 1, 2 and 3 give a final revision of 4.
        var ticket = new ImprovementTicket(1, "T-1", Report, ImprovementStage.Reported);
        ticket = ImprovementTicketPolicy.Advance(ticket, new(0, ImprovementStage.Reproduced, "seen"));
        ticket = ImprovementTicketPolicy.Advance(ticket, new(1, ImprovementStage.Fixing, "fixing"));
        ticket = ImprovementTicketPolicy.Advance(ticket, new(2, ImprovementStage.Validated, "tests pass", ChangeRevision: Commit));
        // Released carries the shipped version and its platforms.
        ticket = ImprovementTicketPolicy.Advance(ticket, new(3, ImprovementStage.Released, "shipped", ReleasedVersion: "2.1.0", ReleasedPlatforms: ["windows"]));

        Assert.Equal(ImprovementStage.Released, ticket.Stage);
        // The released stage maps to the support status "Resolved".
        Assert.Equal("Resolved", ImprovementTicketPolicy.SupportStatus(ticket.Stage));
        Assert.Equal(4, ticket.Revision);
    }

    [Fact]
    public void Refuses_stale_revisions_skipped_stages_and_unproven_validation()
    {
        var ticket = new ImprovementTicket(1, "T-1", Report, ImprovementStage.Reported, Revision: 5);
        // The ticket is at revision 5, so an update that names revision 4 is refused as stale.
        Assert.Throws<InvalidOperationException>(() => ImprovementTicketPolicy.Advance(ticket, new(4, ImprovementStage.Reproduced, "seen")));
        // With the right revision, jumping from Reported straight to Released is still refused.
        Assert.Throws<InvalidOperationException>(() => ImprovementTicketPolicy.Advance(ticket, new(5, ImprovementStage.Released, "skip")));

        var fixing = ticket with { Stage = ImprovementStage.Fixing };
        // A missing commit throws ArgumentException, a different type from the state errors above,
        // so callers can tell bad input apart from a bad transition.
        Assert.Throws<ArgumentException>(() => ImprovementTicketPolicy.Advance(fixing, new(5, ImprovementStage.Validated, "no commit")));
    }
}

public class CrmBillingRulesTests
{
    [Fact]
    public void Validate_reports_the_first_failing_rule()
    {
        // This request passes every rule; each assertion below changes one field so that exactly
        // one rule fails.
        var request = new CrmBillingManagementRequest { RequestId = "r1", TenantSlug = "acme", Action = "set-seats", Quantity = 3 };
        Assert.Null(CrmBillingManagementRules.Validate(request));
        Assert.Equal("Unknown billing action.", CrmBillingManagementRules.Validate(request with { Action = "delete-everything" }));
        // Refunds need a platform operator, which this request does not claim to be.
        Assert.Equal("Only a platform operator can do that.", CrmBillingManagementRules.Validate(request with { Action = "refund-latest-payment" }));
        Assert.StartsWith("Seats must be between", CrmBillingManagementRules.Validate(request with { Quantity = 0 }));
        Assert.Equal("Billing interval must be month or year.",
            CrmBillingManagementRules.Validate(request with { Action = "upgrade-to-crm", BillingInterval = "week" }));
        // The interval is trimmed and compared without regard to case, so " YEAR " is accepted.
        Assert.Null(CrmBillingManagementRules.Validate(request with { Action = "upgrade-to-crm", BillingInterval = " YEAR " }));
    }

    [Fact]
    public void Growth_plan_is_flat_priced_and_other_plans_count_seats()
    {
        // Growth checks out as one unit whatever the seat count.
        Assert.Equal(1, WorkspacePlans.CheckoutQuantity(WorkspacePlans.Growth, 12));
        // A seat-priced plan asked for 0 seats still checks out a quantity of 1.
        Assert.Equal(1, WorkspacePlans.CheckoutQuantity(WorkspacePlans.Crm, 0));
        Assert.Equal(WorkspacePlans.GrowthOperators, WorkspacePlans.OperatorLimit(WorkspacePlans.Growth, 10));
        // Five seats at the annual rate: the interval text " Year " is normalized in the same way
        // as at 259.
        Assert.Equal(5 * WorkspacePlans.CrmAnnualPerSeatCents, WorkspacePlans.CrmUpgradeTotalCents(5, " Year "));
    }
}

public class ModelRefusalDetectorTests
{
    [Theory]
    [InlineData("I'm sorry, but I won't help with that.")]
    [InlineData("I can't help with that because it is against my policy.")]
    [InlineData("I'm not able to write that essay for you.")]
    [InlineData("Here is the overview you asked for. However, I cannot help with writing the exploit.\nThis is against the usage policy.")]
    public void Flags_declines(string text) => Assert.True(ModelRefusalDetector.IsRefusal(text));

    [Theory]
    [InlineData("I can't find the file you mentioned; could you paste it?")]
    [InlineData("I cannot run the build because the prompt was truncated.")]
    [InlineData("Done. The function now returns the sorted list.")]
    [InlineData("   ")]
    public void Does_not_flag_honest_limits_or_answers(string text) => Assert.False(ModelRefusalDetector.IsRefusal(text));
}

public class SpendAndSecretRulesTests
{
    [Fact]
    public void An_overspend_hold_stays_after_a_later_charge_within_its_ceiling()
    {
        var account = new TaskModelBudgetAccount { RootTaskId = "root" };
        var first = new TaskModelCharge("root", "root", Guid.NewGuid(), new TaskModelQuote("openai", "m", "list price", 1m));
        var second = first with { Attempt = Guid.NewGuid() };
        // Charges are seeded straight into the dictionary in the Dispatched state, keyed by their
        // attempt id, so Record can find them.
        account.Charges[first.Attempt] = new(first, 1, 0, TaskChargeState.Dispatched);
        account.Charges[second.Attempt] = new(second, 1, 0, TaskChargeState.Dispatched);

        account.Record(first, new TaskModelUsage(1.5m, 10, 10, "provider"));
        // The first charge used 1.5 against its quote of 1, which sets a hold; the second used
        // 0.5, within its ceiling, and must not clear that hold.
        account.Record(second, new TaskModelUsage(0.5m, 10, 10, "provider"));

        Assert.Contains("more than its reviewed ceiling", account.View("root").HoldReason);
    }

    [Fact]
    public void The_conservative_total_counts_settled_accounted_and_held_charges()
    {
        var account = new TaskModelBudgetAccount { RootTaskId = "root" };
        var settled = new TaskModelCharge("root", "root", Guid.NewGuid(), new TaskModelQuote("openai", "m", "list price", 1m));
        var held = settled with { Attempt = Guid.NewGuid() };
        account.Charges[settled.Attempt] = new(settled, 1, 0, TaskChargeState.Dispatched);
        account.Charges[held.Attempt] = new(held, 1, 0, TaskChargeState.Dispatched);
        account.Record(settled, new TaskModelUsage(0.4m, 10, 10, "provider"));

        var view = account.View("root");

        // Settled usage counts at its actual 0.4; the unrecorded charge counts at its quoted 1;
        // the conservative total is 0.4 + 1 = 1.4.
        Assert.Equal((0.4m, 1m, 1.4m), (view.CommittedUsd, view.HeldUsd, view.ConservativelyAccountedUsd));
    }

    [Fact]
    public void A_password_in_a_json_payload_is_described() =>
        Assert.Equal("API key or password", CredentialPatterns.Describe("""{"password": "hunter2"}"""));

    [Fact]
    public void A_client_id_ending_in_a_dot_segment_is_refused() =>
        Assert.NotNull(OAuthClientIdPolicy.ValidateClientIdUrl("https://app.example/clients/a/..", allowLoopbackHttp: false, out _));
}

public class RequestControlTests
{
    [Fact]
    public void Copies_share_one_budget_and_may_not_change_or_drop_it()
    {
        var control = new LlmRequestControl { MaxPhysicalRequests = 2 };
        // A record copy made with "with" keeps the same budget object, so both copies draw from
        // one limit of 2.
        var copy = control with { RequireExactModel = true };

        Assert.True(control.PhysicalRequestBudget!.TryConsume());
        Assert.True(copy.PhysicalRequestBudget!.TryConsume());
        // Two draws, one through each copy, have used up the limit of 2, so a third draw through
        // either one fails.
        Assert.False(control.PhysicalRequestBudget.TryConsume());

        // Changing the limit on a copy, or removing it, makes reading the budget throw rather than
        // quietly give a new budget.
        Assert.Throws<InvalidOperationException>(() => (control with { MaxPhysicalRequests = 5 }).PhysicalRequestBudget);
        Assert.Throws<InvalidOperationException>(() => (control with { MaxPhysicalRequests = null }).PhysicalRequestBudget);
    }

    [Fact]
    public void Effort_suffix_is_split_only_for_known_levels()
    {
        // The suffix after "@" is split off only when it is a known effort level, and the level
        // comes back lowercase.
        Assert.Equal(("gemini-3-ultra", "max"), ModelReasoningSelection.Split("gemini-3-ultra@MAX"));
        Assert.Equal(("model@foo", (string?)null), ModelReasoningSelection.Split("model@foo"));
        Assert.Equal("m@high", ModelReasoningSelection.Combine("m@low", "high"));
        // Combine replaces any existing level; a null level removes the suffix entirely.
        Assert.Equal("m", ModelReasoningSelection.Combine("m@low", null));
    }
}
