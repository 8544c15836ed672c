namespace SydeTor.LlmRouting.Configuration;

/// <summary>Settings of the providers that run models through a subscription command-line tool.</summary>
public sealed class SubscriptionCliProviderOptions
{
    public SubscriptionCliExecutableOptions GrokCli { get; set; } = new();
    public SubscriptionCliExecutableOptions GeminiCli { get; set; } = new();
    public SubscriptionCliExecutableOptions ClaudeCode { get; set; } = new();
    public SubscriptionCliExecutableOptions CodexCli { get; set; } = new();

    /// <summary>Characters kept from each of a run's standard output and error; the rest is dropped and the run marked truncated.</summary>
    public int MaximumOutputCharacters { get; set; } = 4 * 1024 * 1024;
}

/// <summary>How one subscription CLI is found and run.</summary>
public sealed class SubscriptionCliExecutableOptions
{
    public bool Enabled { get; set; } = true;

    /// <summary>The executable to run; when empty the tool's command is looked up on PATH.</summary>
    public string? ExecutablePath { get; set; }

    /// <summary>Where the tool runs; when empty or missing, the system temp directory.</summary>
    public string? WorkingDirectory { get; set; }

    /// <summary>Time limit of one inference run, unless the call's "timeout_seconds" setting gives another.</summary>
    public int TimeoutSeconds { get; set; } = 300;
}
