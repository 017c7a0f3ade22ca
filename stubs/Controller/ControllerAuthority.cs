// Stands in for the controller's certificate authority: a CA and a next CA, made at first start
// and kept in a state folder so that their fingerprints stay the same between starts.
namespace Stubs.Controller;

using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

public sealed class ControllerAuthority : IDisposable
{
    public ControllerAuthority(string stateDir)
    {
        Ca = LoadOrCreate(stateDir, "ca", "Controller Stand-in CA");
        NextCa = LoadOrCreate(stateDir, "next-ca", "Controller Stand-in Next CA");
    }

    public X509Certificate2 Ca { get; }

    public X509Certificate2 NextCa { get; }

    /// <summary>
    /// A TLS server certificate for localhost and the loopback addresses, issued by issuer.
    /// </summary>
    public static X509Certificate2 IssueServerCertificate(X509Certificate2 issuer)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        names.AddIpAddress(IPAddress.IPv6Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var certificate = Issue(request, issuer);
        using var withKey = certificate.CopyWithPrivateKey(key);
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
    }

    /// <summary>
    /// Signs the client's PEM public key into a client certificate for distinguishedName.
    /// </summary>
    public static string SignClientKey(X509Certificate2 issuer, string publicKeyPem, string distinguishedName)
    {
        using var key = RSA.Create();
        key.ImportFromPem(publicKeyPem);
        var request = new CertificateRequest(new X500DistinguishedName(distinguishedName), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.2")], false));
        using var certificate = Issue(request, issuer);
        return certificate.ExportCertificatePem();
    }

    private static X509Certificate2 Issue(CertificateRequest request, X509Certificate2 issuer)
    {
        using var issuerKey = issuer.GetRSAPrivateKey()!;
        return request.Create(issuer.SubjectName, X509SignatureGenerator.CreateForRSA(issuerKey, RSASignaturePadding.Pkcs1),
            DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), RandomNumberGenerator.GetBytes(12));
    }

    private static X509Certificate2 LoadOrCreate(string stateDir, string name, string commonName)
    {
        var certificatePath = Path.Combine(stateDir, name + ".pem");
        var keyPath = Path.Combine(stateDir, name + ".key");
        if (!File.Exists(certificatePath))
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest($"CN={commonName}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.DigitalSignature, true));
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            Directory.CreateDirectory(stateDir);
            File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
            File.WriteAllText(certificatePath, certificate.ExportCertificatePem());
        }
        return X509Certificate2.CreateFromPemFile(certificatePath, keyPath);
    }

    public void Dispose()
    {
        Ca.Dispose();
        NextCa.Dispose();
    }
}
