namespace Shared.Client.Logic.Provider;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// Key pair generation and certificate assembly for the VPN certificate.
/// </summary>
public class SslProvider : ISslProvider
{
    public KeyPair GenerateKeyPair()
    {
        using var rsa = RSA.Create(2048);
        return new KeyPair(rsa.ExportSubjectPublicKeyInfoPem(), rsa.ExportPkcs8PrivateKeyPem());
    }

    /// <summary>
    /// The controller-signed PEM certificate with the private key, as base64 PKCS#12 without a
    /// password (the client certificate of the site configuration).
    /// </summary>
    public string CreateCertificate(KeyPair keyPair, string certificate)
    {
        using var withKey = X509Certificate2.CreateFromPem(certificate, keyPair.PrivateKey);
        return Convert.ToBase64String(withKey.Export(X509ContentType.Pkcs12));
    }
}
