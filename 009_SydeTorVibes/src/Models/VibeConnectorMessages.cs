namespace SydeTor.Vibes.Models;

// Requests, messages and results of the app-owned messaging connectors
// (see Abstractions.IVibeMessagingConnectorHost). No caller reads their members yet.

/// <summary>The connectors an app declares, as the host reports them.</summary>
public sealed class VibeConnectorListResult
{
}

/// <summary>What a connector asks the host for when it sets up its account.</summary>
public sealed class VibeConnectorAccountRequest
{
}

/// <summary>The host's answer to a <see cref="VibeConnectorAccountRequest"/>.</summary>
public sealed class VibeConnectorAccountResult
{
}

/// <summary>A message a connector received and hands to the host.</summary>
public sealed class VibeConnectorInboundMessage
{
}

/// <summary>The host's answer to an ingested <see cref="VibeConnectorInboundMessage"/>.</summary>
public sealed class VibeConnectorIngestResult
{
}

/// <summary>A message the host asks a connector to send.</summary>
public sealed class VibeConnectorOutboundMessage
{
}

/// <summary>The outcome of sending a <see cref="VibeConnectorOutboundMessage"/>.</summary>
public sealed class VibeConnectorSendResult
{
}

/// <summary>A connector's report of its own health.</summary>
public sealed class VibeConnectorHealthReport
{
}

/// <summary>The host's answer to a <see cref="VibeConnectorHealthReport"/>.</summary>
public sealed class VibeConnectorHealthResult
{
}
