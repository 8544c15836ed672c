/*
 * Holds one profile's per-turn settings as an immutable record: identity, system prompt and
 * enabled tool ids must be set at construction, while provider, model, route provenance and the
 * resource caps are optional, with defaults for the caps.
 */
using System;
using System.Collections.Generic;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.ToolUseEngine
{
    /// <summary>
    /// Immutable per-turn runtime config + bounded-resource caps.
    /// </summary>
    public sealed record AgentProfileSnapshot
    {
        public required Guid Id { get; init; }
        public required string Name { get; init; }
        public required string SystemPrompt { get; init; }
        public required IReadOnlyList<string> EnabledToolIds { get; init; }

        public string? Provider { get; init; }
        public string? Model { get; init; }
        public LlmOverrideProvenance RouteProvenance { get; init; }

        // Bounded-resource caps (applied inside engine-core loop)
        public int MaxIterations { get; init; } = 50;
        public TimeSpan HardTimeout { get; init; } = TimeSpan.FromMinutes(10);
        public int MaxTranscriptMessages { get; init; } = 40;
        /// <summary>
        /// Default is 128 × 1024 bytes, that is 128 KiB.
        /// </summary>
        public int MaxToolResultBytes { get; init; } = 131_072;
        public int MaxRecoveryAttempts { get; init; } = 3;
        /// <summary>
        /// Default is 512 × 1024 bytes (512 KiB), four times the per-tool-result default.
        /// </summary>
        public int MaxRequestBytes { get; init; } = 524_288;
    }
}
