namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// The controller does not speak an API version this client supports.
/// </summary>
public class ApiVersionIncompatibleException : Exception
{
    public ApiVersionIncompatibleException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
