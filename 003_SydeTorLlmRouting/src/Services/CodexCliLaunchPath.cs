namespace SydeTor.LlmRouting.Services;

/// <summary>Resolves the path a Codex CLI launch names to the physical executable it runs.</summary>
public static class CodexCliLaunchPath
{
    /// <summary>
    /// The full path with every link followed, or null when the path is not absolute or names no
    /// existing file.
    /// </summary>
    public static string? Resolve(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) return null;
        var file = new FileInfo(Path.GetFullPath(path));
        if (!file.Exists) return null;
        var target = file.ResolveLinkTarget(returnFinalTarget: true);
        return target is null ? file.FullName : Path.GetFullPath(target.FullName);
    }
}
