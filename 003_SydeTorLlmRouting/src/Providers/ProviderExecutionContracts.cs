/*
 * Declares internal provider contracts: one turns a model, parameters, request control and
 * experimental options into an execution translation, and the other writes a reasoning mode into a
 * settings dictionary.
 */
#nullable disable
using System.Collections.Generic;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Providers;

internal interface IBoundedTextExecutionContract
{
    LlmProviderExecutionTranslation TranslateBoundedText(
        string model,
        LlmGenerationParameters parameters,
        LlmRequestControl control,
        IReadOnlyDictionary<string, object> experimental);
}

internal interface ILegacyReasoningSettings
{
    void ApplyReasoning(Dictionary<string, object> settings, string model, LlmReasoningMode reasoning);
}
