/*
 * Exception carrying an LlmFailureCategory for a failed model response; its message names the
 * category, which defaults to ModelResponseFailure.
 */
using System;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting;

internal sealed class ModelResponseFailureException : InvalidOperationException
{
    public LlmFailureCategory Category { get; }

    public ModelResponseFailureException(LlmFailureCategory category = LlmFailureCategory.ModelResponseFailure)
        : base($"Model response failed: {category}.")
        => Category = category;
}
