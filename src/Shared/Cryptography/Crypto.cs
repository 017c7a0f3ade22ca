namespace Shared.Cryptography;

using System.Security.Cryptography;
using System.Text;

public static class Crypto
{
    /// <summary>SHA-256 of the UTF-8 bytes of value, as lowercase hex.</summary>
    public static string ComputeSha256Hash(string value) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
