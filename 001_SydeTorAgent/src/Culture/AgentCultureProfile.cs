namespace SydeTor.Agent.Culture;

/// <summary>
/// Where the workspace is at home: its country and the culture (for example "da-DK") in which
/// dates, numbers, money and times are read and written. An empty profile names no locale.
/// </summary>
public sealed record AgentCultureProfile(string? HomeCountry = null, string? CultureName = null)
{
    public static AgentCultureProfile Empty { get; } = new();
}
