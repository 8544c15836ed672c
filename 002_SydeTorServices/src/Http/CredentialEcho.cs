using SydeTor.Scripting;

namespace SydeTor.Services.Http;

/// <summary>
/// Removes credentials that may appear verbatim in third-party/runtime response bodies before they
/// are surfaced to scripts or AI-facing diagnostics. Explicit script responses and declared SDK
/// output buffers remain exact; this guards failure text and undeclared runtime echo.
/// </summary>
internal static class CredentialEcho
{
    public static string? Scrub(string? text, params string?[] injected)
    {
        // Null and empty text are returned unchanged.
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        var registry = new ScriptSecretRegistry();
        foreach (var value in injected)
        {
            // Empty values are skipped so that they never register as a pattern.
            if (string.IsNullOrEmpty(value))
            {
                continue;
            }

            registry.Register(value);

            // Covers same-origin redirect propagation of "Name=<percent-encoded secret>" and
            // percent-encoded Authorization/api-key headers echoed into diagnostics on 200.
            var escaped = Uri.EscapeDataString(value);
            // The encoded form is registered alongside the raw value; for values with no reserved
            // characters the two are identical.
            registry.Register(escaped);
        }

        return registry.Redact(text);
    }
}
