/*
 * Holds the instance id and display name that the mailbox endpoint reports about itself.
 */
namespace SydeTor.Agent.Communication;

public sealed record GoalMailboxIdentity(string InstanceId, string DisplayName);
