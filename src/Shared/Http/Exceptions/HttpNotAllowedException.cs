/*
 * Exception for HTTP 405 that passes the message, body (empty by default) and inner exception to
 * HttpException.
 */
namespace Shared.Http.Exceptions;

public class HttpNotAllowedException : HttpException
{
    public HttpNotAllowedException(string message, string body = "", Exception? innerException = null)
        : base(405, message, body, innerException)
    {
    }
}
