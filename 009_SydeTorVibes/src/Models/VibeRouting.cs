using System.Text.Json.Serialization;

// ---------------------------------------------------------------------------
// Wire DTOs for the Vibes app + view-builder + workflow routes. Kept in a
// separate file from VibeManifest.cs so the durable source-of-truth shapes
// (VibeAppDefinition + VibeViewDefinition) stay unentangled from the
// transport-layer responses.
// ---------------------------------------------------------------------------

namespace SydeTor.Vibes.Models;

/// <summary>
/// Compact descriptor returned from the AdditionalRoutes factory and
/// rendered into the Vibes side-nav slot. Includes the lean-mode badge
/// hint (<see cref="IsSystemApp"/>) so the UI can visually distinguish
/// the bundled Vibes itself from user-created vibes.
/// </summary>
public sealed record VibeAppSummary(
    string Id,
    string Name,
    string Status,
    bool   IsSystemApp);

/// <summary>
/// Composite payload behind <c>GET /vibe/api/apps/{id}</c>: the
/// definition plus the resolved routes the UI iframes need (action,
/// data). Shipping these in one envelope saves
/// the UI two round-trips on app open.
/// </summary>
public sealed record VibeAppDetail(
    VibeAppDefinition Definition,
    string            ActionRoute,
    string            DataRoute);
