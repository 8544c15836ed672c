/*
 * Picks the prompt-cache key from router options, using PromptCacheKey and falling back to
 * SessionId when it is blank. A trimmed value of at most 64 characters drawn only from letters,
 * digits, '-', '_', '.' and ':' is used as is. Any other value is turned into a fixed-length
 * hashed key.
 */
using System.Security.Cryptography;
using System.Text;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.ToolUse;

internal static class PromptCacheKeyPolicy
{
    public const int MaxDirectKeyLength = 64;

    public static bool TryResolve(LlmRouterOptions options, out string cacheKey)
    {
        var source = string.IsNullOrWhiteSpace(options?.PromptCacheKey)
            ? options?.SessionId
            : options.PromptCacheKey;
        if (string.IsNullOrWhiteSpace(source))
        {
            cacheKey = string.Empty;
            return false;
        }

        var trimmed = source.Trim();
        if (trimmed.Length is >= 1 and <= MaxDirectKeyLength && IsSafeAsciiKey(trimmed))
        {
            cacheKey = trimmed;
            return true;
        }

        // A 70-character or non-ASCII value becomes "tv_" plus the first 32 hex digits of its
        // SHA-256, 35 characters in all, so the same input always gives the same key.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(trimmed));
        cacheKey = "tv_" + Convert.ToHexStringLower(hash).Substring(0, 32);
        return true;
    }

    private static bool IsSafeAsciiKey(string value)
    {
        foreach (var ch in value)
        {
            var safe = (ch >= 'a' && ch <= 'z') ||
                       (ch >= 'A' && ch <= 'Z') ||
                       (ch >= '0' && ch <= '9') ||
                       ch is '-' or '_' or '.' or ':';
            if (!safe) return false;
        }
        return true;
    }
}
