/*
 * Names why a working-context compaction ran; the compaction started and completed events report
 * it.
 */
namespace SydeTor.Agent.ToolUseEngine;

public enum WorkingContextCompactionReason
{
    PreflightSizeLimit, ProviderContextOverflow, RepeatedProviderFailure, UserRequested
}
