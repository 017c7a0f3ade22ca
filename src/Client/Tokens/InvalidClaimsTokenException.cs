namespace Shared.Client.Tokens;

/// <summary>
/// A claims token could not be parsed or verified.
/// </summary>
public class InvalidClaimsTokenException : Exception
{
    public InvalidClaimsTokenException(string message)
        : base(message)
    {
    }

    public InvalidClaimsTokenException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
