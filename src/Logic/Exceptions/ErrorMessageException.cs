namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// Carries a message meant to be shown to the user as it is.
/// </summary>
public class ErrorMessageException : Exception
{
    public ErrorMessageException(string message)
        : base(message)
    {
    }

    public ErrorMessageException(string message, string? httpMessage)
        : base(message)
    {
        HttpMessage = httpMessage;
    }

    public ErrorMessageException(string message, int code)
        : base(message)
    {
        Code = code;
    }

    /// <summary>
    /// Message the controller sent with its HTTP error, if any.
    /// </summary>
    public string? HttpMessage { get; }

    /// <summary>
    /// Error code (HTTP status) behind the message; 0 when none.
    /// </summary>
    public int Code { get; }
}
