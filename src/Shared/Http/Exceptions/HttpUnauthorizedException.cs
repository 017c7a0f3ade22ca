/*
 * Exception for HTTP 401 that passes the message, body (empty by default) and inner exception to
 * HttpException.
 */
namespace Shared.Http.Exceptions;

public class HttpUnauthorizedException : HttpException
{
    public HttpUnauthorizedException(string message, string body = "", Exception? innerException = null)
        : base(401, message, body, innerException)
    {
    }
}
