namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// An action pending for the consumer (the interface).
/// </summary>
public interface IAction
{
}
