namespace Shared.Client.Tokens;

using Shared.Client.Logic.Components.Controller.Contracts;

public static class TokenParser
{
    /// <summary>
    /// Verifies the JWT signature with the public key and returns its payload.
    /// </summary>
    public static T ParseJwt<T>(string jwt, string publicKeyPem) => throw new NotImplementedException();

    public static ClaimsToken ParseClaimsToken(string token) => throw new NotImplementedException();

    public static AuthorizationData ParseAuthorizationData(AuthorizationResponseContract response) => throw new NotImplementedException();

    /// <summary>
    /// Encodes the device claims as the (unsigned) token sent along the claims token.
    /// </summary>
    public static string CreateDeviceClaimsToken(DeviceClaimsToken deviceClaimsToken) =>
        System.Buffers.Text.Base64Url.EncodeToString("{\"alg\":\"none\"}"u8) + "." +
        System.Buffers.Text.Base64Url.EncodeToString(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(deviceClaimsToken.Claims)) + ".";
}
