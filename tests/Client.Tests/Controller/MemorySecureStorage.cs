/*
 * Keeps secure storage in four in-memory dictionaries, so tests can seed CAs and inspect stored
 * certificates and cookies directly.
 */
namespace Client.Tests.Controller;

using Shared.Client.App.Interfaces;

/// <summary>
/// Secure storage kept in memory; next-CA migration moves the host's next CA into place.
/// </summary>
public sealed class MemorySecureStorage : ISecureStorage
{
    /// <summary>
    /// Ca and NextCa are keyed by host; Clients and Cookies are keyed by the caller's key.
    /// </summary>
    public readonly Dictionary<string, string> Ca = new(), NextCa = new(), Clients = new(), Cookies = new();

    public event Action? OnReload { add { } remove { } }

    public string? FetchOnBoardingCookie(string key) => Cookies.GetValueOrDefault(key);
    public void StoreOnBoardingCookie(string key, string cookie) => Cookies[key] = cookie;
    public string? FetchNextCaCertificate(string host) => NextCa.GetValueOrDefault(host);
    /// <summary>
    /// Migration ignores the prefixes and copies the host's next CA over its CA. The Dictionary
    /// indexer throws KeyNotFoundException if no next CA is stored for that host.
    /// </summary>
    public void MigrateNextCaCertificate(string host, string existingPrefix, string newPrefix) => Ca[host] = NextCa[host];
    /// <summary>
    /// The system-storage flag is ignored, and a missing host gives null rather than an exception.
    /// </summary>
    public string? FetchCaCertificate(string host, bool throwIfNotStoredInSystem) => Ca.GetValueOrDefault(host);
    public void StoreNextCaCertificate(string host, string certificate) => NextCa[host] = certificate;
    public void StoreCaCertificate(string host, string certificate) => Ca[host] = certificate;
    public string? FetchClientCertificate(string storageName) => Clients.GetValueOrDefault(storageName);
    public void StoreClientCertificate(string storageName, string certificate) => Clients[storageName] = certificate;
    public void RemoveClientCertificate(string storageName) => Clients.Remove(storageName);
    /// <summary>
    /// Wiping clears only the client certificates; CAs and cookies stay.
    /// </summary>
    public void Wipe() => Clients.Clear();
    /// <summary>
    /// Loading from a blob does nothing, and OnReload above never raises.
    /// </summary>
    public void SaveFromBlob(string blob) { }
}
