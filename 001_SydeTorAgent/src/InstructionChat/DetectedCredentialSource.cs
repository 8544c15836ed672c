/*
 * Records whether a credential was found by known prefix or by label.
 */
using Microsoft.Extensions.Logging;
using SydeTor.Agent.Runtime;
using SydeTor.LlmRouting;

namespace SydeTor.Agent.InstructionChat;

public enum DetectedCredentialSource
{
    KnownPrefix,
    Labeled,
}
