namespace SydeTor.Vibes.Models;

/// <summary>A question about one app's own data (see <see cref="Abstractions.IVibeDataChatService"/>).</summary>
public sealed class VibeDataChatRequest
{
    public string AppId { get; set; } = string.Empty;

    public string Question { get; set; } = string.Empty;
}

/// <summary>A grounded answer to a <see cref="VibeDataChatRequest"/>, with the citations it rests on.</summary>
public sealed class VibeDataChatResponse
{
    public string Answer { get; set; } = string.Empty;

    public List<string> Citations { get; set; } = [];
}
