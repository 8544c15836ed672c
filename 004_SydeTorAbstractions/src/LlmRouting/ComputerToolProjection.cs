/*
 * Turns a transcript into plain function-call form. It drops provider-native Responses parts and
 * clears native computer data, building each message as a record copy so the input messages are
 * not modified.
 */
using System.Linq;
using SydeTor.Abstractions.Computer;

namespace SydeTor.Abstractions.LlmRouting;

/// <summary>
/// Pairs a native computer tool name with the observation it produced.
/// </summary>
public sealed record ComputerToolBinding(
    string ToolName,
    ComputerObservation Observation);

/// <summary>
/// Messages keep their order, and so do their remaining parts. Example: an assistant message
/// holding only a ResponsesReasoningPart ends up with zero parts and is removed, while one holding
/// that part plus a TextPart keeps just the text.
/// </summary>
public static class ComputerToolProjection
{
    /// <summary>
    /// Project ordinary chat messages back to the strict Function-Call format.
    /// Native Responses parts are dropped and native computer call and screenshot
    /// data are cleared; messages left without parts are removed.
    /// </summary>
    public static IReadOnlyList<ChatMessage> ToFunctionMessages(
        IReadOnlyList<ChatMessage> messages) =>
        messages.Select(message => message with
            {
                Parts = [..message.Parts
                    .Where(p => p is not ResponsesReasoningPart
                        and not ResponsesOutputPart
                        and not ResponsesCompactionPart
                        and not ResponsesConfigurationUpdatePart)
                    .Select<ChatContentPart, ChatContentPart>(p => p switch
                    {
                        ToolUsePart tool => tool with { NativeComputerCall = null },
                        ToolResultPart result => result with
                        {
                            NativeComputerScreenshot = null,
                        },
                        _ => p,
                    })],
            })
            .Where(m => m.Parts.Count > 0)
            .ToArray();
}
