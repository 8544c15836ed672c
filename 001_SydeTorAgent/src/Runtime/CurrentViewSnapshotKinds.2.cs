/*
 * String identifiers for kinds of current-view snapshot, such as an app page or an email message.
 */
using System.Text.Json.Nodes;

namespace SydeTor.Agent.Runtime;

public static class CurrentViewSnapshotKinds
{
    public const string GenericAppPage = "app-page";
    public const string EmailMessage = "email-message";
    public const string ModelScoutSystemAgent = "system-agent:model-scout";
}
