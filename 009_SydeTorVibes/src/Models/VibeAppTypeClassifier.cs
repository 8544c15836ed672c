/*
 * Picks one display type for a vibe app by testing its traits in a fixed order and returning the
 * first match.
 */
namespace SydeTor.Vibes.Models;

/// <summary>
/// Resolves the display taxonomy for vibe apps.
/// </summary>
public static class VibeAppTypeClassifier
{
    public static VibeAppType Classify(VibeAppDefinition app)
    {
        if (app.MessagingConnectors.Count > 0)
        {
            return VibeAppType.Connector;
        }

        if (app.HostActions.Count > 0)
        {
            return VibeAppType.Automation;
        }

        return app.Kind switch
        {
            VibeAppKind.ArcadeGame => VibeAppType.Game,
            VibeAppKind.Launcher or
            VibeAppKind.WeatherTool or
            VibeAppKind.TroubleshootingTool => VibeAppType.Utility,
            _ when app.Entities.Any(entity => entity.Automations.Count > 0) =>
                VibeAppType.Automation,
            _ => app.EffectiveType
        };
    }
}
