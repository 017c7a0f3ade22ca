/*
 * Exception for HTTP 303 that passes the message, body and inner exception to HttpException.
 */
namespace Shared.Http.Exceptions;

public class HttpSeeOtherException : HttpException
{
    public HttpSeeOtherException(string message, string body = "", Exception? innerException = null)
        : base(303, message, body, innerException)
    {
    }
}
