/*
 * HTTP 406 error, which RestFetcher throws when the server answers that the request is not
 * acceptable.
 */
namespace Shared.Http.Exceptions;

public class HttpNotAcceptableException : HttpException
{
    public HttpNotAcceptableException(string message, string body = "", Exception? innerException = null)
        : base(406, message, body, innerException)
    {
    }
}
