namespace Shared.Communication;

/// <summary>
/// Outcome of an asynchronous request: the result and the failure, if any.
/// </summary>
public class AsyncRequestResult<T>
{
    public AsyncRequestResult(T result, Exception? exception = null)
    {
        Result = result;
        Exception = exception;
    }

    public T Result { get; }

    public Exception? Exception { get; }
}
