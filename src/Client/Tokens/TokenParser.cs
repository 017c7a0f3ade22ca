namespace Shared.Client.Tokens;

using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Utility.Json;

public static class TokenParser
{
    /// <summary>
    /// Verifies the RS256 signature of the JWT with the PEM public key and returns its payload.
    /// CryptographicException when the signature does not verify, FormatException when malformed.
    /// </summary>
    public static T ParseJwt<T>(string jwt, string publicKeyPem)
    {
        var parts = Split(jwt);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url.DecodeFromChars(parts[2]),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            throw new CryptographicException("The token's signature does not verify.");
        }
        return Payload<T>(parts[1]);
    }

    /// <summary>
    /// The controller signs the claims token for the gateways; the client only reads it.
    /// </summary>
    public static ClaimsToken ParseClaimsToken(string token) =>
        new() { Token = token, Info = Payload<ClaimsTokenInfo>(Split(token)[1]) };

    public static AuthorizationData ParseAuthorizationData(AuthorizationResponseContract response)
    {
        ClaimsToken? claimsToken = null;
        if (!string.IsNullOrEmpty(response.ClaimsToken))
        {
            try
            {
                claimsToken = ParseClaimsToken(response.ClaimsToken);
            }
            catch (FormatException e)
            {
                throw new InvalidClaimsTokenException("The refreshed claims token is malformed.", e);
            }
        }

        return new AuthorizationData
        {
            Tokens = response.EntitlementTokens.Select(token => new EntitlementToken
            {
                Raw = token,
                TokenInfo = Payload<EntitlementTokenInfo>(Split(token)[1]),
                SiteInfo = Payload<EntitlementSiteInfo>(Split(token)[1]),
            }).ToList(),
            SiteEntitlements = response.SiteEntitlements,
            RingfenceRules = response.RingfenceRules,
            ProxyAutoConfigUrl = response.ProxyAutoConfigUrl,
            ProxyAutoConfigPersist = response.ProxyAutoConfigPersist,
            TrustedNetworkCheckDnsSuffix = response.TrustedNetworkCheckDnsSuffix,
            ClientSettings = response.ClientSettings,
            ProfileSettings = response.ProfileSettings,
            HelpUrl = response.HelpUrl,
            ClaimsToken = claimsToken,
            MessageOfTheDay = response.MessageOfTheDay,
        };
    }

    /// <summary>
    /// Encodes the device claims as the (unsigned) token sent along the claims token.
    /// </summary>
    public static string CreateDeviceClaimsToken(DeviceClaimsToken deviceClaimsToken) =>
        Base64Url.EncodeToString("{\"alg\":\"none\"}"u8) + "." +
        Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(deviceClaimsToken.Claims)) + ".";

    private static string[] Split(string jwt)
    {
        var parts = jwt.Split('.');
        return parts.Length == 3 ? parts : throw new FormatException("A token must have three parts.");
    }

    private static T Payload<T>(string part)
    {
        try
        {
            return Serializer.ToObject<T>(Encoding.UTF8.GetString(Base64Url.DecodeFromChars(part)));
        }
        catch (JsonException e)
        {
            throw new FormatException(e.Message, e);
        }
    }
}
