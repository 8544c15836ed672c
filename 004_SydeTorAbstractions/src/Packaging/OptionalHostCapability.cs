/*
 * Bit flags combined with |, so ManagedBrowser | DesktopControl is 4 + 16 = 20.
 */
namespace SydeTor.Abstractions.Packaging;

/// <summary>Optional local host behaviour requirements for a product capability.</summary>
[Flags]
public enum OptionalHostCapability
{
    None = 0,
    LocalSidecars = 1,
    ExternalBrowserBridge = 2,
    ManagedBrowser = 4,
    ExternalMcpServer = 8,
    DesktopControl = 16,
    /// <summary>
    /// All is 31, the five listed bits; a new flag is outside All unless it is added to this
    /// expression.
    /// </summary>
    All = LocalSidecars | ExternalBrowserBridge | ManagedBrowser | ExternalMcpServer | DesktopControl
}
