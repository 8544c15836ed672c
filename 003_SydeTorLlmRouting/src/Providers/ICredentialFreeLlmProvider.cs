namespace SydeTor.LlmRouting.Providers;

/// <summary>
/// Marks a provider that needs no API key, such as a local server or a keyless configured source;
/// the router does not ask for a key before it calls one.
/// </summary>
public interface ICredentialFreeLlmProvider
{
}
