/*
 * Recognises explicit instructions to use a particular browser, either the lanverel-browser or the
 * user's connected Chrome.
 */
using System.Text.RegularExpressions;

namespace SydeTor.Agent.Runtime;

public static partial class BrowserWorkflowIntent
{
    public static bool RequestsConnectedChrome(string text) =>
        ConnectedChromeInstruction().IsMatch(text);

    public static bool RequestsLanverelBrowser(string text) =>
        LanverelBrowserInstruction().IsMatch(text);

    /// <summary>
    /// The verb must start the text or follow sentence-ending punctuation and whitespace, so a
    /// mid-sentence mention does not count as an instruction.
    /// </summary>
    [GeneratedRegex(@"(?:^|[.!?]\s+)(?:please\s+)?(?:use|inspect|read|check)\s+(?:the\s+|my\s+)?(?:lanverel-browser|lanverel['’]s\s+(?:separate\s+|persistent\s+)?browser)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LanverelBrowserInstruction();

    [GeneratedRegex(@"(?:^|[.!?]\s+)(?:please\s+)?(?:use|inspect|read|check)\s+(?:the\s+|my\s+)?(?:normal[- ]chrome|connected[- ](?:chrome|site)|chrome\s+(?:browser|profile|tab))\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ConnectedChromeInstruction();
}
