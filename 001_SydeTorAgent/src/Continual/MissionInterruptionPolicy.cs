/*
 * Detects agent output that asks permission for routine work such as editing, building, testing or
 * installing a package, and counts receipts logged under one fixed tool name.
 */
using System.Text.RegularExpressions;

namespace SydeTor.Agent.Continual;

public static partial class MissionInterruptionPolicy
{
    public const string DefectToolName = "host.mission.unnecessary-confirmation";

    public static bool IsRoutineConfirmation(string output) => !string.IsNullOrWhiteSpace(output) && RoutineConfirmation().IsMatch(output);

    public static int UnnecessaryConfirmationCount(IEnumerable<ContinualToolReceipt> receipts)
        => receipts.Count(r => r.ToolName == DefectToolName);

    [GeneratedRegex("(?:^|[\\r\\n.!]\\s*)\\s*(?:may I|can I|shall I|should I|would you like me to|do you want me to|please (?:confirm|approve|allow)(?: that I (?:can|may))?)\\s+(?:(?:go ahead and|proceed (?:to|with)|continue (?:to|with))\\s+)?(?:edit|modify|write|repair|fix|build|compile|test|run (?:the )?(?:tests|build|compiler)|install (?:the |this |a )?(?:package|dependency|tool)|restore|retry|continue|proceed)\\b[^?\\r\\n]*\\?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex RoutineConfirmation();
}
