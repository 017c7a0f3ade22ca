/*
 * Marker interface that adds no members to IAction.
 */
namespace Shared.Client.Logic.Components.Ui.Interfaces;

public interface IUserAction : IAction
{
}
