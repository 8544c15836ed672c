/*
 * Holds one saved chat's summary as a record compared by value.
 */
using System.Text.Json;

namespace SydeTor.Vibes.Continual;

/// <summary>
/// Unless given, pin state is off, pin time null, count zero.
/// </summary>
public sealed record VibeAssistantConversationInfo(
    string Id,
    string Title,
    DateTime LastActivityUtc,
    bool IsPinned = false,
    DateTime? PinnedUtc = null,
    int MessageCount = 0);
