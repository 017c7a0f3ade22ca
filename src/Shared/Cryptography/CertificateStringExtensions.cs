namespace Shared.Cryptography;

using System.Security.Cryptography;

public static class CertificateStringExtensions
{
    /// <summary>
    /// SHA-256 of the certificate's DER bytes as lowercase hex. Takes a PEM certificate (the first
    /// PEM block is used) or its bare base64 body.
    /// </summary>
    public static string GetSha256ThumbprintLower(this string certificate)
    {
        var der = PemEncoding.TryFind(certificate, out var fields)
            ? Convert.FromBase64String(certificate[fields.Base64Data])
            : Convert.FromBase64String(certificate.Trim());
        return Convert.ToHexStringLower(SHA256.HashData(der));
    }
}
