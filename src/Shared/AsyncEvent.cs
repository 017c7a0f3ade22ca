namespace Shared;

/// <summary>
/// Raises async events: every handler of the multicast delegate is awaited in turn.
/// </summary>
public static class AsyncEvent
{
    public static async Task InvokeAsync(this Func<Task>? handler)
    {
        foreach (var h in Handlers(handler))
        {
            await h().ConfigureAwait(false);
        }
    }

    /// <summary>True when at least one handler returned true; false without handlers.</summary>
    public static async Task<bool> InvokeAsync(this Func<Task<bool>>? handler)
    {
        var result = false;
        foreach (var h in Handlers(handler))
        {
            result |= await h().ConfigureAwait(false);
        }
        return result;
    }

    public static async Task InvokeAsync<T>(this Func<T, Task>? handler, T arg)
    {
        foreach (var h in Handlers(handler))
        {
            await h(arg).ConfigureAwait(false);
        }
    }

    public static async Task InvokeAsync<T1, T2, T3>(this Func<T1, T2, T3, Task>? handler, T1 arg1, T2 arg2, T3 arg3)
    {
        foreach (var h in Handlers(handler))
        {
            await h(arg1, arg2, arg3).ConfigureAwait(false);
        }
    }

    private static IEnumerable<TDelegate> Handlers<TDelegate>(TDelegate? handler) where TDelegate : Delegate =>
        handler?.GetInvocationList().Cast<TDelegate>() ?? [];
}
