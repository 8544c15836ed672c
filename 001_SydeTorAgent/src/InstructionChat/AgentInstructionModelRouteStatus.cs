/*
 * Three-way status of an instruction model route: unset, valid or invalid.
 */
using Microsoft.Extensions.Logging;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.InstructionChat;

public enum AgentInstructionModelRouteStatus
{
    NotSpecified,
    Valid,
    Invalid,
}
