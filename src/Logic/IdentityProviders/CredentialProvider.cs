namespace Shared.Client.Logic.IdentityProviders;

using Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Identity provider authenticating with username and password.
/// </summary>
public class CredentialProvider : IdentityProvider
{
    public Credentials Credentials { get; set; } = new();

    /// <summary>
    /// The kept password signs in again without asking the user.
    /// </summary>
    public override bool RequireUiAction => string.IsNullOrEmpty(Credentials.Password);

    public override void DiscardToken(bool discardSecrets)
    {
        if (discardSecrets)
        {
            Credentials.Password = string.Empty;
            Credentials.SecurePassword?.Dispose();
            Credentials.SecurePassword = null;
        }
    }

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        contract.Username = Credentials.Username;
        contract.Password = Credentials.Password;
        return contract;
    }
}
