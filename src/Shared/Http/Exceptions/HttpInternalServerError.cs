/*
 * HTTP 500 error, which RestFetcher throws when the server reports an internal error.
 */
namespace Shared.Http.Exceptions;

public class HttpInternalServerError : HttpException
{
    public HttpInternalServerError(string message, string body = "", Exception? innerException = null)
        : base(500, message, body, innerException)
    {
    }
}
