namespace SydeTor.Agent.Playbooks;

/// <summary>A credential the builder must add once. Secret value is never part of the playbook.</summary>
public sealed record PlaybookSecretHandoff(
    string SecretLabel,
    string VaultSetupPath,
    string Instructions,
    string WhyNeverInChat = "Lanverel chats with credential capture save recognized passwords and API keys to your vault automatically. Use the setup form to connect a credential to this CRM workspace.");
