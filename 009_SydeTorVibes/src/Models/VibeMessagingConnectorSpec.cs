namespace SydeTor.Vibes.Models;

/// <summary>
/// A specific instance of a connector (e.g., a specific Email account or specific Slack Bot).
/// </summary>
public class VibeMessagingConnectorSpec
{
    public string ConnectorId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// The IAgentMessenger in SydeTor to use for delivering messages.
    /// If empty, defaults to the connector provider's Id.
    /// </summary>
    public string MessengerKey { get; set; } = string.Empty;

    public VibeMessagingConnectorCapabilities Capabilities { get; set; } = VibeMessagingConnectorCapabilities.SendMessages;

    public VibeMessagingConnectorSetupKind SetupKind { get; set; } = VibeMessagingConnectorSetupKind.LocalBridge;

    public bool SetupRequired { get; set; }

    public string SetupNotes { get; set; } = "Uses the SydeTor messaging lab credential. No real-account secret entry is required for local proof.";

    public List<string> ManagedAgentsFeatures { get; set; } =
    [
        "SendMessage",
        "GetChatMessages",
        "PollUpdates",
        "AgentRouting",
        "BrowserArtifactDelivery"
    ];

    /// <summary>
    /// Uses MessengerKey as stored, so an unset key prints as empty parentheses, e.g. "Mail ()".
    /// </summary>
    public override string ToString() => $"{DisplayName} ({MessengerKey})";
}
