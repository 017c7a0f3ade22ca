namespace Shared.Http.Exceptions;

/// <summary>
/// An HTTP request answered with an error status; Body holds the response body.
/// </summary>
public class HttpException : Exception
{
    public HttpException(int statusCode, string message, string body = "", Exception? innerException = null)
        : base(message, innerException)
    {
        StatusCode = statusCode;
        Body = body;
    }

    public int StatusCode { get; }

    public string Body { get; }
}
