namespace Shared.Client.Logic.Components.Controller.Types;

using Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Asks the user action logic to show the message of the day of a collective.
/// </summary>
public class MotdConsumable : IConsumable
{
    private MotdConsumable(string collective, string message, bool fullScreen)
    {
        Collective = collective;
        Message = message;
        FullScreen = fullScreen;
    }

    /// <summary>
    /// Controller host the message comes from.
    /// </summary>
    public string Collective { get; }

    public string Message { get; }

    public bool FullScreen { get; }

    public static MotdConsumable GetFullScreen(string collective, string message) => new(collective, message, true);
}
