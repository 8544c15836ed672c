namespace SydeTor.Mcp.ExternalClients;

/// <summary>A connected sending mailbox and its warmup status (0 or 1).</summary>
public sealed record SendingAccount(string Email, int WarmupStatus);

/// <summary>A person found through the outreach provider, with a usable work address.</summary>
public sealed record OutreachPerson(string Id, string Email, string FirstName, string LastName, string Organization);
