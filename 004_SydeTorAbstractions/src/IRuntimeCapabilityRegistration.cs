namespace SydeTor.Abstractions;

/// <summary>
/// Marks a hosted service that registers runtime capabilities (skills, tools) when the host starts.
/// </summary>
public interface IRuntimeCapabilityRegistration
{
}
