namespace SydeTor.Vibes.Models;

/// <summary>
/// An agent that lives inside one app: its standing instruction, when it runs, which of the app's
/// tools it may use, and the outcome of its last run.
/// </summary>
public sealed class VibeAgent
{
    public string Id { get; set; } = Guid.NewGuid().ToString("n");

    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    /// <summary>The agent's standing instruction (its operating manual).</summary>
    public string Instruction { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    public VibeAgentLoopType LoopType { get; set; }

    /// <summary>When a <see cref="VibeAgentLoopType.Scheduled"/> agent runs.</summary>
    public VibeAgentSchedule? Schedule { get; set; }

    /// <summary>The event an <see cref="VibeAgentLoopType.Event"/> agent reacts to, one of <see cref="VibeAgentEvents"/>.</summary>
    public string? EventName { get; set; }

    /// <summary>Least time between two event-triggered runs.</summary>
    public int MinMinutesBetweenRuns { get; set; }

    /// <summary>Ids of the app's <see cref="VibeAgentTool"/>s this agent may call.</summary>
    public List<string> EnabledToolIds { get; set; } = [];

    /// <summary>Provider and model named by a model directive in <see cref="Instruction"/>, if any.</summary>
    public string? PreferredModelProvider { get; set; }

    public string? PreferredModel { get; set; }

    /// <summary>Fingerprint of the instruction text the model directive was read from.</summary>
    public string? ModelInstructionFingerprint { get; set; }

    /// <summary>Why the instruction's model directive was rejected, if it was.</summary>
    public string? ModelRouteError { get; set; }

    public DateTime? LastRunUtc { get; set; }

    /// <summary>"ok" when the last run succeeded.</summary>
    public string? LastRunStatus { get; set; }

    public string? LastRunSummary { get; set; }
}

/// <summary>Times of day at which a scheduled agent runs.</summary>
public sealed class VibeAgentSchedule
{
    /// <summary>Local times as "HH:mm".</summary>
    public List<string> TimesOfDay { get; set; } = [];

    public bool WeekdaysOnly { get; set; }

    public bool CatchUpMissedRun { get; set; }

    public string? Cron { get; set; }
}

/// <summary>A deterministic C# tool of an app, callable by its agents once approved.</summary>
public sealed class VibeAgentTool
{
    public string Id { get; set; } = Guid.NewGuid().ToString("n");

    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public List<VibeToolParam> Parameters { get; set; } = [];

    /// <summary>What the tool returns, in words.</summary>
    public string? Returns { get; set; }

    /// <summary>The tool's C# source.</summary>
    public string Csharp { get; set; } = string.Empty;

    /// <summary>Example input, as JSON, to try the tool with.</summary>
    public string? SampleInputJson { get; set; }

    /// <summary>Only approved tools can be called.</summary>
    public bool Approved { get; set; }

    /// <summary>Whether the app's secure Tools view exposes the tool to the built-in chat assistant.</summary>
    public bool ExposedToAssistant { get; set; }

    public DateTime? LastRunUtc { get; set; }

    /// <summary>"ok" when the last call succeeded.</summary>
    public string? LastRunStatus { get; set; }
}

/// <summary>One input parameter of a <see cref="VibeAgentTool"/>.</summary>
public sealed class VibeToolParam
{
    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public VibeToolParamType Type { get; set; }

    public bool Required { get; set; }
}

/// <summary>The outcome of one agent run: whether it succeeded, a one-line summary, and its log lines.</summary>
public sealed class VibeAgentRunResult
{
    public bool Ok { get; set; }

    public string Summary { get; set; } = string.Empty;

    public List<string> Log { get; set; } = [];
}
