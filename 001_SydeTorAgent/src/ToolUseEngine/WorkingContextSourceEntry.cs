/*
 * Immutable positional record that carries an index, a chat role, and two string lists.
 */
using System.Collections.Generic;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// Record equality compares the two lists by reference, not by their contents.
/// </summary>
public sealed record WorkingContextSourceEntry(
    int MessageIndex,
    ChatRole Role,
    IReadOnlyList<string> Text,
    IReadOnlyList<string> ReferenceIdentifiers);
