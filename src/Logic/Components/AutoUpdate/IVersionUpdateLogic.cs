namespace Shared.Client.Logic.Components.AutoUpdate;

using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;

public interface IVersionUpdateLogic
{
    event Func<UpdateClientResult, Task>? UpdateStateChangedAsync;

    Task<bool> TriggerVersionUpdateAsync(string url, bool forceUpdate);

    bool HasPendingVersionUpdate();

    Task<(bool success, ErrorMessage? error)> StartUpdatingAsync();
}
