/*
 * Scopes agent communication: none, selected accounts, or trusted profile-wide.
 */
#pragma warning restore SA1200

namespace SydeTor.Agent.Runtime;

public enum AgentCommunicationScopeKind
{
    None = 0,
    SelectedAccounts = 1,
    TrustedProfileWide = 2,
}
