namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Something from sign-in or token upkeep that UserActionLifeCycleLogic turns into user actions.
/// </summary>
public interface IConsumable
{
}
