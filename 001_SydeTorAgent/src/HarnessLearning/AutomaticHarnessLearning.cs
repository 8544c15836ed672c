namespace SydeTor.HarnessLearning;

/// <summary>
/// One learning run: every preparation strategy is measured on the fixed suite with the given
/// model, the report is kept, and the best strategy becomes active for that model environment.
/// A run that is stopped (budget, failure, scope change) recommends nothing and changes no strategy.
/// </summary>
public sealed class AutomaticHarnessLearning(
    FileHarnessLearningState store,
    string partition,
    HarnessLearningOptions options,
    Func<bool> isCurrent,
    TimeProvider? time = null)
{
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    /// <summary>Everything measured results depend on: the model identity, the suite and the run budget.</summary>
    public static string EnvironmentHash(IHarnessLearningModel model, string? domainIdentity, HarnessLearningOptions options)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(options);
        return HarnessEvidence.Hash(string.Join('\n',
            "harness-environment-v1",
            model.Identity,
            domainIdentity ?? string.Empty,
            StructuredPreparationContract.SuiteHash,
            options.MaxTokensPerRun.ToString(System.Globalization.CultureInfo.InvariantCulture)));
    }

    public async Task<HarnessExperimentReport> TickAsync(IHarnessLearningModel model, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (!isCurrent()) throw new OperationCanceledException("The learning scope changed.");
        var environment = EnvironmentHash(model, null, options);
        var scope = new HarnessExperimentScope(partition, StructuredPreparationContract.SuiteId, environment, StructuredPreparationContract.SuiteHash);
        await store.UpdateAsync(s => s with { RunStartedAt = _time.GetUtcNow(), WaitingReason = null }, ct).ConfigureAwait(false);

        var scores = new Dictionary<string, double>(StringComparer.Ordinal);
        long tokens = 0;
        string? stop = null;
        foreach (var strategy in StructuredPreparationContract.Strategies.Keys)
        {
            double total = 0;
            foreach (var item in StructuredPreparationContract.Suite)
            {
                if (!isCurrent()) { stop = "scope-changed"; break; }
                if (tokens >= options.MaxTokensPerRun) { stop = "token-budget"; break; }
                LearningModelReply reply;
                try
                {
                    reply = await model.CompleteAsync(StructuredPreparationContract.Prompt(item.Source, item.Fields, strategy), ct)
                        .ConfigureAwait(false);
                }
                catch (LearningModelException failure)
                {
                    stop = failure.FailureType;
                    break;
                }
                // The budget can be held only while every call is measured.
                if (reply.Tokens is not { } used || used < 0) { stop = "unmeasured-usage"; break; }
                tokens += used;
                total += StructuredPreparationContract.Score(reply.Text, item);
            }
            if (stop is not null) break;
            scores[strategy] = total / StructuredPreparationContract.Suite.Count;
        }

        string? recommended = null;
        if (stop is null)
        {
            // A strategy replaces the plain one only by scoring strictly higher.
            recommended = StructuredPreparationContract.PlainStrategy;
            foreach (var (strategy, score) in scores)
                if (score > scores[recommended]) recommended = strategy;
        }

        var now = _time.GetUtcNow();
        var report = new HarnessExperimentReport(scope, recommended, scores, tokens, stop, now);
        await new FileHarnessExperimentHistory(Path.Combine(store.Root, "reports"), store.EnsureCurrentScope)
            .AppendAsync(report, ct).ConfigureAwait(false);
        await store.UpdateAsync(s => recommended is null
            ? s with { RunStartedAt = null, WaitingReason = stop, NextRunAt = now + options.RetryDelay }
            : s with { RunStartedAt = null, WaitingReason = null, ActiveStrategy = recommended, EnvironmentHash = environment, NextRunAt = now + options.RunInterval },
            ct).ConfigureAwait(false);
        return report;
    }
}
