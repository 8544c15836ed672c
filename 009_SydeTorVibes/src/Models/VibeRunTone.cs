using System.Text.Json;
using SydeTor.Chat;

namespace SydeTor.Vibes.Models;

/// <summary>
/// Visual outcome of a finished run (green / amber / red).
/// </summary>
public enum VibeRunTone
{
    Success = 0,
    Troubled = 1,
    Failed = 2,
}
