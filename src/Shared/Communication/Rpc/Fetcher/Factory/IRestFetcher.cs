namespace Shared.Communication.Rpc.Fetcher.Factory;

/// <summary>
/// JSON REST client. Locations are "METHOD:/path"; HTTP failures surface as Shared.Http.Exceptions.*.
/// </summary>
public interface IRestFetcher : IDisposable
{
    void Connect();
    void ResetConnection();
    TOut Fetch<TOut, TIn>(string location, TIn data, AuthorizationHeader? header, int extraTimeout) where TOut : new();
    Task UploadAsync(string location, string filePath, AuthorizationHeader header);
}
