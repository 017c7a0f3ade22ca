namespace Shared.Communication;

public static class CommunicationHelper
{
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    /// <summary>A token source that cancels after the default request timeout.</summary>
    public static CancellationTokenSource GetTimeoutTokenSource() => new(RequestTimeout);
}
