namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Data signed with the user's certificate (base64 signature, PEM certificate), sent with the
/// login and enter-password contracts.
/// </summary>
public class SignedData
{
    public string Data { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
    public string Certificate { get; set; } = string.Empty;
}
