namespace Shared.Client.Logic.Components.Controller;

using Shared.Base.Types;

public partial class ControllerLogic
{
    /// <summary>
    /// One pass of the token upkeep (initialization, claims/entitlement/VPN certificate updates,
    /// next CA check, device claims), run by ProcessAsync when the retry timer has expired.
    /// </summary>
    private Task InternalProcessAsync(Time currentTime) => throw new NotImplementedException();
}
