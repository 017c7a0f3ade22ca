namespace Shared.Client.Logic.Components.Login;

using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

public class LoginData
{
    public IdentityProvider IdentityProvider { get; set; } = null!;
    public ControllerUrl ControllerUrl { get; set; } = null!;
    public IOtpSeed? OnBoardingOtpSeed { get; set; }

    /// <summary>
    /// User actions (password warning, message of the day) to show once the login is done.
    /// </summary>
    public List<IConsumable> Consumables { get; set; } = new();

    /// <summary>
    /// Keep-me-signed-in as forced by the controller; null when the controller leaves it to the user.
    /// </summary>
    public bool? ForceKeepMeSignedIn { get; set; }
}
