namespace Shared.Client.Logic.Components.Ui.Interfaces;

using Shared.Client.Logic.Components.ClientApps.Types;

public interface IActionCenter
{
    AppShortcutStore AppShortcutStore { get; }

    event Func<Task>? OnPendingConsumerActionsUpdatedAsync;
    event WeblinkActivatedDelegate? OnSendWeblink;
    event SamlLinkDelegate? OnSendSamlLink;
    event SendCurrentStateDelegate? OnSendCurrentState;

    List<IAction> GetPendingConsumerActions();

    /// <summary>
    /// Null when no pending action has the id.
    /// </summary>
    IUserAction? GetUserActionFromId(string id);

    void ResetLoginActionProcessing();

    /// <summary>
    /// Completes a waiting SAML sign-in with the URL the browser handed back; false when none waits.
    /// </summary>
    bool SetSamlAnswer(string answer);
}
