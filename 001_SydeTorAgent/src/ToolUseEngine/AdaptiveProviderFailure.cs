/*
 * Translates an exception from a model call into an AdaptiveFailure category. Provider HTTP
 * failures are mapped by their Category, and a few other exception types are mapped directly.
 */
using System.Text.Json;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Models;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>Maps final provider failures or malformed responses to bounded adaptive attempt evidence.</summary>
public static class AdaptiveProviderFailure
{
    /// <summary>
    /// Arms are tried in order. The typed-category arms come before the bare
    /// LlmProviderHttpException arm, which turns any other category into Unknown, and unrelated
    /// exceptions fall to the discard as Unknown. Both Subscription failures and
    /// UnauthorizedAccessException become Policy.
    /// </summary>
    public static AdaptiveFailure Classify(Exception exception) => exception switch
    {
        LlmProviderHttpException { Category: LlmFailureCategory.Auth } => AdaptiveFailure.Authentication,
        LlmProviderHttpException { Category: LlmFailureCategory.ModelUnavailable } => AdaptiveFailure.ModelUnavailable,
        LlmProviderHttpException { Category: LlmFailureCategory.RateLimited } => AdaptiveFailure.RateLimited,
        LlmProviderHttpException { Category: LlmFailureCategory.Subscription } => AdaptiveFailure.Policy,
        LlmProviderHttpException { Category: LlmFailureCategory.Timeout or LlmFailureCategory.ProviderServer or LlmFailureCategory.Transport } => AdaptiveFailure.Provider,
        LlmProviderHttpException { Category: LlmFailureCategory.MalformedResponse } => AdaptiveFailure.MalformedOutput,
        LlmProviderHttpException => AdaptiveFailure.Unknown,
        JsonException => AdaptiveFailure.MalformedOutput,
        UnauthorizedAccessException => AdaptiveFailure.Policy,
        LlmExecutionParameterRejectedException => AdaptiveFailure.Provider,
        _ => AdaptiveFailure.Unknown,
    };
}
