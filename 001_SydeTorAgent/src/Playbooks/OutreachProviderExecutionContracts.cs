/*
 * Names the provider roles an outreach setup uses and each provider account's status, from
 * connected in the CRM to optional and not configured.
 */
namespace SydeTor.Agent.Playbooks;

public enum OutreachProviderRole
{
    DomainRegistrarAndDns,
    SendingMailboxHost,
    EmailVerifier,
    LeadDataSource,
    WarmupSequencer,
}

public enum OutreachProviderAccountStatus
{
    ConnectedInCrm,
    ExistingAccountNeedsCrmConnect,
    AccountNeedsSetup,
    WaitingUserCheckpoint,
    OptionalNotConfigured,
}
