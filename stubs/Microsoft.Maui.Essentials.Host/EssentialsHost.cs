// Stand-in for the host's part of MAUI Essentials: on Windows, MAUI's platform code gives Preferences, SecureStorage,
// Clipboard and FileSystem their implementations; the net10.0 build of Microsoft.Maui.Essentials has none, so each
// call there throws NotImplementedInReferenceAssemblyException. Install sets working ones through MAUI's own internal
// setters, as the platform code does. Only the members the app calls work; the others throw NotSupportedException.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;

namespace Microsoft.Maui.Essentials.Host;

public static class EssentialsHost
{
    /// <summary>
    /// Sets the Essentials defaults. Preferences and secure storage are kept in preferences.json and
    /// securestorage.json in <paramref name="dataFolder"/> (the app data folder when none is given); app data and
    /// cache folders are Data and Cache under the user's local application data, in a folder named after the app.
    /// </summary>
    public static void Install(string? dataFolder)
    {
        var fileSystem = new LocalFileSystem(AppDomain.CurrentDomain.FriendlyName);
        var folder = string.IsNullOrWhiteSpace(dataFolder) ? fileSystem.AppDataDirectory : dataFolder;
        Set(typeof(FileSystem), "SetCurrent", fileSystem);
        Set(typeof(Preferences), "SetDefault", new JsonFileSettings(Path.Combine(folder, "preferences.json")));
        Set(typeof(SecureStorage), "SetDefault", new JsonFileSettings(Path.Combine(folder, "securestorage.json")));
        Set(typeof(Clipboard), "SetDefault", new TextClipboard());
    }

    private static void Set(Type essentials, string setter, object implementation)
        => essentials.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [implementation]);
}

/// <summary>Preferences or secure storage: string values by key in a JSON file, read on each call, readable by its owner only.</summary>
internal sealed class JsonFileSettings(string path) : IPreferences, ISecureStorage
{
    private readonly Lock _gate = new();

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
        => Read(key) is { } value ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture) : defaultValue;

    public void Set<T>(string key, T value, string? sharedName = null)
        => Write(key, Convert.ToString(value, CultureInfo.InvariantCulture));

    public Task<string?> GetAsync(string key) => Task.FromResult(Read(key));

    public Task SetAsync(string key, string value)
    {
        Write(key, value);
        return Task.CompletedTask;
    }

    private string? Read(string key)
    {
        lock (_gate)
            return Load().GetValueOrDefault(key);
    }

    private void Write(string key, string? value)
    {
        lock (_gate)
        {
            var values = Load();
            if (value is null) values.Remove(key); else values[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(values));
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }

    private Dictionary<string, string> Load()
        => File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? [] : [];

    public bool ContainsKey(string key, string? sharedName = null) => throw new NotSupportedException();
    public void Remove(string key, string? sharedName = null) => throw new NotSupportedException();
    public void Clear(string? sharedName = null) => throw new NotSupportedException();
    public bool Remove(string key) => throw new NotSupportedException();
    public void RemoveAll() => throw new NotSupportedException();
}

/// <summary>A clipboard that holds text for the running program.</summary>
internal sealed class TextClipboard : IClipboard
{
    private string? _text;

    public bool HasText => !string.IsNullOrEmpty(_text);

    public event EventHandler<EventArgs>? ClipboardContentChanged;

    public Task SetTextAsync(string? text)
    {
        _text = text;
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task<string?> GetTextAsync() => Task.FromResult(_text);
}

internal sealed class LocalFileSystem : IFileSystem
{
    public LocalFileSystem(string appName)
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), appName);
        AppDataDirectory = Directory.CreateDirectory(Path.Combine(root, "Data")).FullName;
        CacheDirectory = Directory.CreateDirectory(Path.Combine(root, "Cache")).FullName;
    }

    public string AppDataDirectory { get; }

    public string CacheDirectory { get; }

    public Task<Stream> OpenAppPackageFileAsync(string filename) => throw new NotSupportedException();

    public Task<bool> AppPackageFileExistsAsync(string filename) => throw new NotSupportedException();
}
