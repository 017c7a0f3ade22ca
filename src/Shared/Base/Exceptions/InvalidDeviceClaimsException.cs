/*
 * Exception for device claims that are invalid; it always carries the underlying cause.
 */
namespace Shared.Base.Exceptions;

public class InvalidDeviceClaimsException : Exception
{
    public InvalidDeviceClaimsException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
