/*
 * Carries a folder picker's dialog title and optional starting directory.
 */
namespace Vibes.App.Services;

public sealed record FolderPickerRequest(string Title, string? InitialDirectory = null);
