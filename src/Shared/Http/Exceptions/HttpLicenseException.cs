/*
 * HTTP 402 error, the status that RestFetcher maps to this license exception.
 */
namespace Shared.Http.Exceptions;

public class HttpLicenseException : HttpException
{
    public HttpLicenseException(string message, string body = "", Exception? innerException = null)
        : base(402, message, body, innerException)
    {
    }
}
