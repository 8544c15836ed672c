/*
 * Traces each assured model execution as an Activity on the "SydeTor.LlmRouting" source: the
 * function, call context, assurance profile, attempt and route go on as tags when it begins, and
 * Settle adds the outcome, elapsed time and error. An execution disposed without being settled is
 * marked abandoned, so a listener sees every execution end one way or the other.
 */
using System.Diagnostics;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Execution;

public sealed class AssuredExecution : IDisposable
{
    private readonly Activity? _activity;

    internal AssuredExecution(Activity? activity, LlmAssuranceProfile assurance, CancellationToken cancellation)
    {
        _activity = activity;
        Assurance = assurance;
        Cancellation = cancellation;
    }

    public LlmAssuranceProfile Assurance { get; }
    public CancellationToken Cancellation { get; }
    public bool Settled { get; private set; }

    internal void Settle(TimeSpan elapsed, bool success, string? error, bool transient)
    {
        Settled = true;
        if (_activity is null) return;
        _activity.SetTag("llm.elapsed_ms", (long)elapsed.TotalMilliseconds);
        _activity.SetTag("llm.success", success);
        _activity.SetTag("llm.transient", transient);
        if (success) _activity.SetStatus(ActivityStatusCode.Ok);
        else _activity.SetStatus(ActivityStatusCode.Error, error);
    }

    public void Dispose()
    {
        if (!Settled) _activity?.SetStatus(ActivityStatusCode.Error, "abandoned");
        _activity?.Dispose();
    }
}

public static class OperationObservability
{
    public static readonly ActivitySource Source = new("SydeTor.LlmRouting");

    public static AssuredExecution Begin(string functionType, LlmCallContext context, LlmAssuranceProfile assurance, int attempt, LlmModelSelection selection, CancellationToken cancellation)
    {
        var activity = Source.StartActivity("llm.execution");
        activity?.SetTag("llm.function", functionType);
        activity?.SetTag("llm.interactivity", context.Interactivity.ToString());
        activity?.SetTag("llm.assurance", assurance.ToString());
        activity?.SetTag("llm.attempt", attempt);
        activity?.SetTag("llm.provider", selection.Provider);
        activity?.SetTag("llm.model", selection.Model);
        return new AssuredExecution(activity, assurance, cancellation);
    }

    public static void Settle(AssuredExecution execution, TimeSpan elapsed, bool success, string? error, bool transient)
        => execution.Settle(elapsed, success, error, transient);
}
