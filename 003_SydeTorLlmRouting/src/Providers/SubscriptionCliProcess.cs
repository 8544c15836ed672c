/*
 * The request and result of one run of a subscription command-line tool through an
 * ISubscriptionCliProcessRunner. The request names the executable, its arguments, optional
 * standard input, working directory, time limit and output file, the provider and the kind of
 * operation. Image and account operations also carry their owning host protocol, the exact child
 * environment and a final launch check, which SubscriptionCliImageHostProtocol.RequireRequest
 * insists on.
 */
using System.Diagnostics;

namespace SydeTor.LlmRouting.Providers;

/// <summary>What a subscription CLI run is for; image and account operations are closed protocols.</summary>
public enum SubscriptionCliProcessOperation
{
    Inference,
    ModelDiscovery,
    LoginStatus,
    ExecutableReadiness,
    AccountMetadata,
    AccountEnrollment,
    ImageJob
}

public enum SubscriptionCliProcessPriority
{
    Background,
    Foreground
}

public sealed record SubscriptionCliProcessRequest
{
    public SubscriptionCliProcessRequest(
        string fileName,
        IReadOnlyList<string> arguments,
        string? standardInput,
        string workingDirectory,
        TimeSpan timeout,
        string? outputPath,
        string? providerName,
        SubscriptionCliProcessOperation operation,
        SubscriptionCliProcessPriority priority = SubscriptionCliProcessPriority.Background,
        string? requestedModel = null)
    {
        FileName = fileName;
        Arguments = arguments;
        StandardInput = standardInput;
        WorkingDirectory = workingDirectory;
        Timeout = timeout;
        OutputPath = outputPath;
        ProviderName = providerName;
        Operation = operation;
        Priority = priority;
        RequestedModel = requestedModel;
    }

    public string FileName { get; init; }
    public IReadOnlyList<string> Arguments { get; init; }
    public string? StandardInput { get; init; }
    public string WorkingDirectory { get; init; }
    public TimeSpan Timeout { get; init; }
    /// <summary>A file the tool writes its answer to, read back after the run.</summary>
    public string? OutputPath { get; init; }
    public string? ProviderName { get; init; }
    public SubscriptionCliProcessOperation Operation { get; init; }
    public SubscriptionCliProcessPriority Priority { get; init; }
    public string? RequestedModel { get; init; }

    /// <summary>A file handed to the tool (for example the prompt) that lives only for this run.</summary>
    public string? ContainmentFilePath { get; init; }
    /// <summary>Set when the run is a catalog exchange over standard input and output.</summary>
    public SubscriptionCliCatalogProtocol? CatalogProtocol { get; init; }
    /// <summary>The host-owned protocol of an image or account run.</summary>
    internal SubscriptionCliImageHostProtocol? ImageHostProtocol { get; init; }
    /// <summary>The exact environment the child receives; null inherits the host's.</summary>
    public IReadOnlyDictionary<string, string>? ChildEnvironmentSnapshot { get; init; }
    /// <summary>Runs on the prepared start info just before launch; throwing cancels the launch.</summary>
    public Action<ProcessStartInfo>? ValidateFinalLaunch { get; init; }
}

/// <summary>How a run ended and what it printed, capped at the runner's output limit.</summary>
public sealed record SubscriptionCliProcessResult(
    int ExitCode,
    string StandardOutput,
    string StandardError,
    bool OutputWasTruncated = false);

/// <summary>Text read from a tool under a size cap, and whether the cap cut it short.</summary>
public sealed record SubscriptionCliBoundedTextCapture(string Text, bool Truncated);
