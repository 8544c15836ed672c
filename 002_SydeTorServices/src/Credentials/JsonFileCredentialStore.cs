using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SydeTor.Services.Abstractions;

namespace SydeTor.Services.Credentials;

/// <summary>File-backed credential store. Persists secrets to a JSON file so stored credentials survive a restart. Plaintext at rest — prefer an environment variable for production secrets.</summary>
public sealed class JsonFileCredentialStore : ICredentialStore
{
    private readonly string _path;
    private readonly object _lock = new();
    private Dictionary<string, string> _secrets;
    private bool _loadPending;

    public JsonFileCredentialStore(string filePath)
    {
        _path = filePath;
        // A missing file yields an empty store. An unreadable or unparseable file is read again
        // before the next Save, which fails rather than write over the file.
        try { _secrets = Load(_path); }
        catch { _secrets = new(); _loadPending = true; }
    }

    private static Dictionary<string, string> Load(string path)
    {
        try { if (File.Exists(path)) return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new(); }
        catch (FileNotFoundException) { }
        return new();
    }

    private void Save()
    {
        // Save takes the same lock as the mutators, so serializing the map cannot interleave with
        // a change to it.
        lock (_lock)
        {
            if (_loadPending)
            {
                var stored = Load(_path);
                foreach (var kv in _secrets) stored[kv.Key] = kv.Value;
                _secrets = stored;
                _loadPending = false;
            }
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(_path, JsonSerializer.Serialize(_secrets));
        }
    }

    public Task SetAsync(string name, string secret, CancellationToken ct = default)
    { lock (_lock) _secrets[name] = secret; Save(); return Task.CompletedTask; }

    public Task<string?> GetAsync(string name, CancellationToken ct = default)
    { lock (_lock) return Task.FromResult(_secrets.GetValueOrDefault(name)); }

    public Task<bool> HasAsync(string name, CancellationToken ct = default)
    { lock (_lock) return Task.FromResult(_secrets.ContainsKey(name)); }

    public Task DeleteAsync(string name, CancellationToken ct = default)
    { lock (_lock) { if (!_secrets.Remove(name)) return Task.CompletedTask; } Save(); return Task.CompletedTask; }
}
