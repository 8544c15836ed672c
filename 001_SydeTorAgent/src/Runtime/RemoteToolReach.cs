using System.Text.Json;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.Runtime;

public enum RemoteToolReach
{
    /// <summary>
    /// ConnectedProfile is 0 and the default reach.
    /// </summary>
    ConnectedProfile = 0,
    /// <summary>Operates the remote app's own visible UI, even after that profile disconnects.</summary>
    LocalAppControl = 1,
}
