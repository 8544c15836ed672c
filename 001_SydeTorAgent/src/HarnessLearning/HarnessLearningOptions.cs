namespace SydeTor.HarnessLearning;

/// <summary>How automatic harness learning runs.</summary>
public sealed class HarnessLearningOptions
{
    /// <summary>When false, scheduled learning never runs; preparation still uses the plain strategy.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Time between two completed learning runs.</summary>
    public TimeSpan RunInterval { get; set; } = TimeSpan.FromDays(1);

    /// <summary>Time to wait after a run could not start or was stopped.</summary>
    public TimeSpan RetryDelay { get; set; } = TimeSpan.FromHours(1);

    /// <summary>Measured tokens one run may spend before it stops.</summary>
    public long MaxTokensPerRun { get; set; } = 20_000;
}
