using System.Collections.ObjectModel;
using SydeTor.Agent.Catalog;

namespace SydeTor.Agent.Business;

/// <summary>
/// The ten stages of the business operating loop, in canonical order.
///
/// <para>
/// The member names are what travel in the <c>businessCycleStage</c> metadata key
/// (<see cref="BusinessCycle.StageMetadataKey"/>), so they are read back by name.
/// </para>
///
/// <para>
/// Order, displayed name and chip label live in <see cref="BusinessCycle.Stages"/>. Every
/// consumer goes through <see cref="BusinessCycle.Info"/>; a stage missing from
/// <see cref="BusinessCycle.Stages"/> fails fast there.
/// </para>
/// </summary>
public enum BusinessCycleStage
{
    /// <summary>Draw new visitors in.</summary>
    Attract = 1,

    /// <summary>Turn an arriving message into an inquiry.</summary>
    Capture,

    /// <summary>Qualify the work; nurture a lead that has gone quiet.</summary>
    QualifyNurture,

    /// <summary>A proposal awaiting yes.</summary>
    ProposeClose,

    /// <summary>The work is won and being set up.</summary>
    Onboard,

    /// <summary>The work itself, in progress.</summary>
    Deliver,

    /// <summary>Conversations that need a reply.</summary>
    CommunicateSupport,

    /// <summary>Invoice the work and collect what is owed.</summary>
    InvoiceCollect,

    /// <summary>Keep the customer; ask for a review or referral.</summary>
    RetainReviewRefer,

    /// <summary>Operator routines for the week.</summary>
    OperateLearn
}

/// <summary>
/// One business cycle step: its stage, its plain-English display name, and the short chip label.
/// </summary>
public sealed record BusinessCycleStageInfo(
    BusinessCycleStage Stage,
    string DisplayName,
    string ChipLabel);

/// <summary>
/// Stage lookup and the metadata convention that tags a tool with its business cycle stage.
/// </summary>
public static class BusinessCycle
{
    /// <summary>Metadata key under which a stage name is stored.</summary>
    public const string StageMetadataKey = "businessCycleStage";

    /// <summary>The stage's info; throws for a stage missing from <see cref="Stages"/>.</summary>
    public static BusinessCycleStageInfo Info(BusinessCycleStage stage) =>
        Stages.FirstOrDefault(s => s.Stage == stage)
        ?? throw new ArgumentOutOfRangeException(nameof(stage), stage, "Unknown business cycle stage.");

    public static string DisplayName(BusinessCycleStage stage) => Info(stage).DisplayName;

    public static string ChipLabel(BusinessCycleStage stage) => Info(stage).ChipLabel;

    /// <summary>The metadata entry for a known stage, keyed by <see cref="StageMetadataKey"/>.</summary>
    public static KeyValuePair<string, string> MetadataEntry(BusinessCycleStage stage)
    {
        _ = Info(stage);
        return new KeyValuePair<string, string>(StageMetadataKey, stage.ToString());
    }

    /// <summary>A read-only copy of <paramref name="metadata"/> with the stage entry set.</summary>
    public static IReadOnlyDictionary<string, string> Tag(
        IReadOnlyDictionary<string, string>? metadata,
        BusinessCycleStage stage)
    {
        var tagged = metadata is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : new Dictionary<string, string>(metadata);
        var entry = MetadataEntry(stage);
        tagged[entry.Key] = entry.Value;
        return new ReadOnlyDictionary<string, string>(tagged);
    }

    /// <summary>
    /// Reads the stage name from <paramref name="metadata"/>. Only letter-only names of a declared
    /// stage are accepted; numeric values are rejected.
    /// </summary>
    public static bool TryGetStage(IReadOnlyDictionary<string, string>? metadata, out BusinessCycleStage stage)
    {
        stage = default;
        if (metadata is null ||
            !metadata.TryGetValue(StageMetadataKey, out var value) ||
            string.IsNullOrWhiteSpace(value))
            return false;

        var name = value.Trim();
        if (!char.IsLetter(name[0]) || name.Any(c => !char.IsAsciiLetter(c)))
            return false;

        if (!Enum.TryParse<BusinessCycleStage>(name, ignoreCase: true, out var parsed) ||
            !Enum.IsDefined(parsed))
            return false;

        stage = parsed;
        return true;
    }

    public static bool TryGetStage(ToolDescriptor descriptor, out BusinessCycleStage stage)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        return TryGetStage(descriptor.Metadata, out stage);
    }

    /// <summary>Every stage in canonical order.</summary>
    public static IReadOnlyList<BusinessCycleStageInfo> Stages { get; } =
    [
        new(BusinessCycleStage.Attract, "Attract", "New visitors"),
        new(BusinessCycleStage.Capture, "Capture", "New inquiries"),
        new(BusinessCycleStage.QualifyNurture, "Qualify and nurture", "Quiet leads"),
        new(BusinessCycleStage.ProposeClose, "Propose and close", "Awaiting yes"),
        new(BusinessCycleStage.Onboard, "Onboard", "Getting started"),
        new(BusinessCycleStage.Deliver, "Deliver", "In progress"),
        new(BusinessCycleStage.CommunicateSupport, "Communicate and support", "Needs reply"),
        new(BusinessCycleStage.InvoiceCollect, "Invoice and collect", "Money owed"),
        new(BusinessCycleStage.RetainReviewRefer, "Retain, review, refer", "Ask for review"),
        new(BusinessCycleStage.OperateLearn, "Operate and learn", "This week")
    ];
}

/// <summary>Inquiry count for one business cycle step.</summary>
public sealed record BusinessCycleStageCount(BusinessCycleStage Stage, int Count);

/// <summary>
/// The business state the cycle summary is rendered from: inquiry counts per stage, stalled
/// leads, and the money figures with the currency they are stated in.
/// </summary>
public sealed partial record BusinessCycleSnapshot
{
    /// <summary>
    /// Inquiry counts per cycle step. A stage may repeat, so a summary must sum its
    /// duplicates (<see cref="CountFor"/>).
    /// </summary>
    public IReadOnlyList<BusinessCycleStageCount> Stages { get; init; }
        = Array.Empty<BusinessCycleStageCount>();

    /// <summary>Inquiries that have stalled.</summary>
    public int StalledCount { get; init; }

    /// <summary>
    /// The day count after which an inquiry counts as stalled; <see langword="null"/> when
    /// stale-lead tracking is off.
    /// </summary>
    public int? StalledAfterDays { get; init; }

    /// <summary>Money owed; <see langword="null"/> when not available.</summary>
    public decimal? MoneyOwed { get; init; }

    /// <summary>Money overdue; <see langword="null"/> when not available.</summary>
    public decimal? MoneyOverdue { get; init; }

    /// <summary>Money earned this month; <see langword="null"/> when not available.</summary>
    public decimal? EarnedThisMonth { get; init; }

    /// <summary>The currency the money figures are stated in.</summary>
    public string? Currency { get; init; }

    /// <summary>When the summary was read.</summary>
    public required DateTimeOffset GeneratedAtUtc { get; init; }

    /// <summary>Sum of the duplicate entries for one stage (0 when the step has no inquiries).</summary>
    public int CountFor(BusinessCycleStage stage) =>
        Stages.Where(s => s.Stage == stage).Sum(s => s.Count);
}
