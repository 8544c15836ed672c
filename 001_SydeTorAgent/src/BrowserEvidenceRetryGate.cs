/*
 * Classifies text and task results for browser retry decisions, using fixed lowercase term lists
 * matched by ordinal substring search. BrowserDelegationPolicy combines the authentication-failure
 * and retry-intent checks. LooksLikeFailedExecution inspects a result payload for failure signs.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using SydeTor.Abstractions;
using SydeTor.HarnessLearning;

namespace SydeTor.Agent;

internal static class BrowserEvidenceRetryGate
{
    /// <summary>
    /// Any single term here counts as authentication-failure evidence.
    /// </summary>
    private static readonly string[] AuthenticationFailureTerms =
    [
        "authentication challenge",
        "authentication state",
        "browser-side authentication",
        "browser authentication",
        "not authenticated",
        "unauthenticated",
        "sign-in",
        "sign in",
        "login",
        "log in",
        "credential entry",
        "session was not exposed"
    ];

    /// <summary>
    /// These terms count only together with a visual word such as screenshot, page or screen.
    /// </summary>
    private static readonly string[] VisualAuthenticationTerms =
    [
        "authentication screen",
        "login page",
        "sign-in page",
        "sign in page",
        "password",
        "verification code",
        "two-factor",
        "2fa",
        "authenticate",
        "credential"
    ];

    private static readonly string[] BrowserTerms =
    [
        "browser",
        "extension",
        "native messaging host",
        "http://127.0.0.1:31465",
        "http://127.0.0.1:31466"
    ];

    /// <summary>
    /// Artifact mentions are rejected before any term check. In 'the final screenshot shows a login
    /// page', 'login' already matches the first list.
    /// </summary>
    internal static bool MentionsAuthenticationFailureEvidence(string text)
    {
        if (TransportArtifactPolicy.MentionsArtifact(text))
            return false;

        var lower = (text ?? string.Empty).ToLowerInvariant();
        return ContainsAny(lower, AuthenticationFailureTerms)
               || (ContainsAny(lower, VisualAuthenticationTerms)
                   && ContainsAny(lower, "screenshot", "visual", "page", "screen", "final screenshot"));
    }

    internal static bool MentionsRetryIntent(string text)
    {
        var lower = (text ?? string.Empty).ToLowerInvariant();
        return NativeToolIntentPolicy.RequestsRetry(lower)
               || lower.Contains("another local pass", StringComparison.Ordinal)
               || lower.Contains("try again", StringComparison.Ordinal)
               || lower.Contains("retry", StringComparison.Ordinal)
               || lower.Contains("repeat", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns matching authentication terms as they stand, plus one 'browser-local-evidence' entry
    /// for each matching browser term, so that entry can repeat. The list is empty when nothing
    /// matches.
    /// </summary>
    internal static IReadOnlyList<string> HardEvidenceMarkers(string text)
    {
        var lower = (text ?? string.Empty).ToLowerInvariant();
        var markers = new List<string>();
        foreach (var term in AuthenticationFailureTerms)
        {
            if (lower.Contains(term, StringComparison.Ordinal))
                markers.Add(term);
        }

        foreach (var term in BrowserTerms)
        {
            if (lower.Contains(term, StringComparison.Ordinal))
                markers.Add("browser-local-evidence");
        }

        return markers;
    }

    /// <summary>
    /// A result counts as failed when it is unsuccessful or has no payload, when any status-like
    /// field holds a non-success marker, when an error key is present, or when a pass flag coerces
    /// to false. For example, Success true with passed = false counts as failed.
    /// </summary>
    internal static bool LooksLikeFailedExecution(TaskResult result)
    {
        if (!result.Success || result.Payload is null)
            return true;

        foreach (var field in new[] { "status", "state", "outcome", "resultStatus", "execution" })
        {
            if (!result.Payload.TryGetValue(field, out var value))
                continue;

            if (AttemptSummarizer.IsSuccessMarkerPublic(value) == false)
                return true;
        }

        if (result.Payload.ContainsKey("errorCode") || result.Payload.ContainsKey("errorMessage"))
            return true;

        foreach (var key in new[] { "passed", "executionOk", "ok", "allowed" })
        {
            if (result.Payload.TryGetValue(key, out var value)
                && AttemptSummarizer.TryCoercePublicBool(value, out bool flag)
                && !flag)
                return true;
        }

        if (result.Payload.TryGetValue("mergedAuthority", out var mergedAuthority)
            && AttemptSummarizer.IsSuccessMarkerPublic(mergedAuthority))
            return false;

        return false;
    }

    /// <summary>
    /// Matching is ordinal against lowercase terms, so callers lowercase the text first.
    /// </summary>
    private static bool ContainsAny(string lower, params string[] terms)
    {
        foreach (var term in terms)
        {
            if (lower.Contains(term, StringComparison.Ordinal))
                return true;
        }

        return false;
    }
}
