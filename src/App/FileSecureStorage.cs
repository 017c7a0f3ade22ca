namespace Shared.Client.App;

using Shared.Client.App.Interfaces;
using Shared.Utility.Json;

/// <summary>
/// Secure storage kept as one JSON file of keyed strings (certificates, cookies and, through
/// FileSettingsManager, the settings); a web UI's stored blob is the same JSON.
/// </summary>
public class FileSecureStorage : ISecureStorage
{
    private const string CaKey = "ca/", NextCaKey = "nextCa/", CertificateKey = "certificate/", OnBoardingKey = "onBoarding/";

    private readonly string _path;
    private readonly object _lock = new();
    private Dictionary<string, string> _values;

    public event Action? OnReload;

    /// <summary>
    /// Raised with the blob after each change the program makes (not after SaveFromBlob).
    /// </summary>
    public event Action<string>? OnChanged;

    public FileSecureStorage(string path)
    {
        _path = path;
        _values = File.Exists(path) ? Serializer.ToObject<Dictionary<string, string>>(File.ReadAllText(path)) : new();
    }

    public string? Get(string key)
    {
        lock (_lock)
        {
            return _values.GetValueOrDefault(key);
        }
    }

    /// <summary>
    /// A null value removes the key.
    /// </summary>
    public void Set(string key, string? value)
    {
        lock (_lock)
        {
            if (value == null)
            {
                _values.Remove(key);
            }
            else
            {
                _values[key] = value;
            }
            Save();
        }
    }

    public void RemoveAll(string keyPrefix)
    {
        lock (_lock)
        {
            foreach (var key in _values.Keys.Where(k => k.StartsWith(keyPrefix, StringComparison.Ordinal)).ToList())
            {
                _values.Remove(key);
            }
            Save();
        }
    }

    public string? FetchOnBoardingCookie(string key) => Get(OnBoardingKey + key);
    public void StoreOnBoardingCookie(string key, string cookie) => Set(OnBoardingKey + key, cookie);
    public string? FetchNextCaCertificate(string host) => Get(NextCaKey + host);
    public void StoreNextCaCertificate(string host, string certificate) => Set(NextCaKey + host, certificate);
    public string? FetchCaCertificate(string host, bool throwIfNotStoredInSystem) => Get(CaKey + host);
    public void StoreCaCertificate(string host, string certificate) => Set(CaKey + host, certificate);
    public string? FetchClientCertificate(string storageName) => Get(CertificateKey + storageName);
    public void StoreClientCertificate(string storageName, string certificate) => Set(CertificateKey + storageName, certificate);
    public void RemoveClientCertificate(string storageName) => Set(CertificateKey + storageName, null);

    /// <summary>
    /// The next CA becomes the host's CA, and on-boarding cookies move from the old CA's key
    /// prefix to the new one.
    /// </summary>
    public void MigrateNextCaCertificate(string host, string existingPrefix, string newPrefix)
    {
        lock (_lock)
        {
            if (_values.Remove(NextCaKey + host, out var next))
            {
                _values[CaKey + host] = next;
            }
            foreach (var key in _values.Keys.Where(k => k.StartsWith(OnBoardingKey + existingPrefix, StringComparison.Ordinal)).ToList())
            {
                _values.Remove(key, out var cookie);
                _values[OnBoardingKey + newPrefix + key[(OnBoardingKey.Length + existingPrefix.Length)..]] = cookie!;
            }
            Save();
        }
    }

    public void Wipe() => RemoveAll("");

    public string ToBlob()
    {
        lock (_lock)
        {
            return Serializer.ToJson(_values);
        }
    }

    /// <summary>
    /// Replaces everything with the blob's values, then raises OnReload.
    /// </summary>
    public void SaveFromBlob(string blob)
    {
        lock (_lock)
        {
            _values = Serializer.ToObject<Dictionary<string, string>>(blob);
            Save(false);
        }
        OnReload?.Invoke();
    }

    private void Save(bool changed = true)
    {
        var blob = Serializer.ToJson(_values);
        File.WriteAllText(_path, blob);
        if (changed)
        {
            OnChanged?.Invoke(blob);
        }
    }
}
