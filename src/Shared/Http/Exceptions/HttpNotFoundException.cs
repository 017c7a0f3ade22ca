/*
 * Exception for HTTP 404 that passes the message, body and inner exception to HttpException.
 */
namespace Shared.Http.Exceptions;

public class HttpNotFoundException : HttpException
{
    public HttpNotFoundException(string message, string body = "", Exception? innerException = null)
        : base(404, message, body, innerException)
    {
    }
}
