#pragma warning restore SA1200

namespace SydeTor.Agent.Skills;

/// <summary>Canonical id constants for the agent-facing skill gateway tools.</summary>
public static class AgentSkillToolIds
{
    /// <summary>Lists/searches the available (non-quarantined) skills.</summary>
    public const string Search = "skills.search";

    /// <summary>Executes an allowlisted subcommand of an available skill.</summary>
    public const string Run = "skills.run";

    /// <summary>Reads a file under a skill's authored <c>references/</c> or <c>assets/</c> folder.</summary>
    public const string ReadResource = "skills.read_resource";
}
