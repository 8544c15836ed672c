namespace SydeTor.Vibes.Models;

/// <summary>How much raw-text previews should be retained per history array.</summary>
public static class VibeHistoryRetention
{
    public const int MaxEntriesPerRecord = 500;
}
