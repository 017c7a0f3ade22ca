/*
 * Exception for HTTP 412 that passes the message, body (empty by default) and inner exception to
 * HttpException.
 */
namespace Shared.Http.Exceptions;

public class HttpPreconditionFailedException : HttpException
{
    public HttpPreconditionFailedException(string message, string body = "", Exception? innerException = null)
        : base(412, message, body, innerException)
    {
    }
}
