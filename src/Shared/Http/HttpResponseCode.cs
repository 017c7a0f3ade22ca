namespace Shared.Http;

public static class HttpResponseCode
{
    /// <summary>True for client errors (4xx), i.e. the request's input was rejected.</summary>
    public static bool IsHttpErrorInvalidInput(int statusCode) => statusCode is >= 400 and < 500;
}
