// Stand-in for a FIDO2 security key reached through the platform's authenticator library, written
// for this project: no security key is here, so a key pair made in this process signs the
// controller's challenges.
namespace Shared.Native;

using System.Security.Cryptography;
using System.Text;
using Shared.Utility.Json;

public static class Fido2Authenticator
{
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// The challenge signed with the key (ECDSA P-256, SHA-256); registration adds the public key.
    /// A PIN, when given, marks the user as verified.
    /// </summary>
    public static string Respond(string challenge, bool register, string? pin)
    {
        var signature = Key.SignData(Encoding.UTF8.GetBytes(challenge), HashAlgorithmName.SHA256);
        return Serializer.ToJson(new
        {
            challenge,
            signature = Convert.ToBase64String(signature),
            userVerified = !string.IsNullOrEmpty(pin),
            publicKey = register ? Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo()) : null,
        });
    }
}
