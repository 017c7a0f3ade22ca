namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Description of this device sent to the controller with the login contract.
/// </summary>
public class DeviceInfo
{
}
