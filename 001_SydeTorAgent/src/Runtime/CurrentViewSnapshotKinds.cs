/*
 * String identifiers for the kinds of current-view snapshot: an app page, an email message and a
 * system agent.
 */
namespace SydeTor.Agent.Runtime;

public static class CurrentViewSnapshotKinds
{
    public const string GenericAppPage = "app-page";
    public const string EmailMessage = "email-message";
    public const string ModelScoutSystemAgent = "system-agent:model-scout";
}
