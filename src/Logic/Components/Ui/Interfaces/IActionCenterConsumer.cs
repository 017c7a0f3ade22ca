namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// The side that shows the action center's pending actions to the user.
/// </summary>
public interface IActionCenterConsumer
{
}
