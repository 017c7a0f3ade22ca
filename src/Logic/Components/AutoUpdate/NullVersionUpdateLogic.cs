/*
 * Implements IVersionUpdateLogic with no behaviour: triggering never downloads and returns false,
 * no update is ever pending, starting one fails with no error message, and UpdateStateChangedAsync
 * is never raised.
 */
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;
using System;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.AutoUpdate;

public class NullVersionUpdateLogic : IVersionUpdateLogic
{
    public event Func<UpdateClientResult, Task>? UpdateStateChangedAsync;

    public Task<bool> TriggerVersionUpdateAsync(string url, bool forceUpdate)
    {
        return Task.FromResult(false);
    }

    public bool HasPendingVersionUpdate()
    {
        return false;
    }

    public Task<(bool success, ErrorMessage? error)> StartUpdatingAsync()
    {
        return Task.FromResult<(bool success, ErrorMessage? error)>((false, null));
    }
}
