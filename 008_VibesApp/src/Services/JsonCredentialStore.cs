using SydeTor.Services.Abstractions;

namespace Vibes.App.Services;

/// <summary>
/// File-backed <see cref="ICredentialStore"/> persisted in the Vibes data root. Secrets live in a
/// single JSON map; deliberately simple for the local MVP (a platform key store can replace it
/// later without changing the contract).
/// </summary>
public sealed class JsonCredentialStore : ICredentialStore
{
    private readonly string _path;
    private readonly object _lock = new();
    private Dictionary<string, string> _secrets;
    // Set when the file on disk could not be read, so Save does not replace it blindly.
    private bool _loadFailed;

    public JsonCredentialStore(VibesDataPaths paths)
    {
        _path = Path.Combine(paths.RootDirectory, "service-credentials.json");
        // Loaded once at construction; later changes to the file on disk are not picked up.
        _secrets = Load(_path);
    }

    private Dictionary<string, string> Load(string path)
    {
        try
        {
            // A literal JSON null deserializes to null and is replaced with an empty map.
            if (File.Exists(path))
                return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
                       ?? new Dictionary<string, string>();
        }
        catch
        {
            // Corrupt file → start empty; never crash the gateway over a missing secret.
            _loadFailed = true;
        }
        return new Dictionary<string, string>();
    }

    /// <summary>
    /// Writes the whole map as plain JSON each time; the lock stops concurrent writers from
    /// interleaving.
    /// </summary>
    private void Save()
    {
        lock (_lock)
        {
            if (_loadFailed)
            {
                _loadFailed = false;
                foreach (var entry in Load(_path)) _secrets.TryAdd(entry.Key, entry.Value);
                // Still unreadable: keep a copy of it before the map replaces it.
                if (_loadFailed)
                {
                    File.Copy(_path, _path + ".unreadable", overwrite: true);
                    _loadFailed = false;
                }
            }
            File.WriteAllText(_path, System.Text.Json.JsonSerializer.Serialize(_secrets));
        }
    }

    public Task SetAsync(string name, string secret, CancellationToken ct = default)
    {
        // The map is updated under the lock before Save, and Save takes the lock again itself.
        lock (_lock) _secrets[name] = secret;
        Save();
        return Task.CompletedTask;
    }

    public Task<string?> GetAsync(string name, CancellationToken ct = default)
    {
        lock (_lock)
            return Task.FromResult(_secrets.GetValueOrDefault(name));
    }

    public Task<bool> HasAsync(string name, CancellationToken ct = default)
    {
        lock (_lock)
            return Task.FromResult(_secrets.ContainsKey(name));
    }

    public Task DeleteAsync(string name, CancellationToken ct = default)
    {
        var removed = false;
        lock (_lock) removed = _secrets.Remove(name);
        // The file is rewritten only when a key was actually removed.
        if (removed) Save();
        return Task.CompletedTask;
    }
}
