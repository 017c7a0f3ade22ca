namespace Shared.Client.App.Interfaces;

public interface ISecureStorage
{
    event Action? OnReload;

    string? FetchOnBoardingCookie(string key);
    void StoreOnBoardingCookie(string key, string cookie);
    string? FetchNextCaCertificate(string host);
    void MigrateNextCaCertificate(string host, string existingPrefix, string newPrefix);
    string? FetchCaCertificate(string host, bool throwIfNotStoredInSystem);
    void StoreCaCertificate(string host, string certificate);
    void StoreNextCaCertificate(string host, string certificate);
    string? FetchClientCertificate(string storageName);
    void StoreClientCertificate(string storageName, string certificate);
    void RemoveClientCertificate(string storageName);
    void Wipe();
    void SaveFromBlob(string blob);
}
