namespace Shared.Client.Logic.Provider.Interfaces;

public interface IVpnCertificateFetcher
{
    /// <summary>
    /// Has the controller sign the public key; null when signing failed.
    /// </summary>
    string? SignVpnCertificate(string rsaPublicKey);
}
