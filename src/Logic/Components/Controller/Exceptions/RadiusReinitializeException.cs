namespace Shared.Client.Logic.Components.Controller.Exceptions;

using Shared.Http.Exceptions;

/// <summary>
/// A RADIUS challenge answer was rejected (401/500); the challenge has to be initialized again.
/// </summary>
public class RadiusReinitializeException : Exception
{
    public RadiusReinitializeException(HttpException innerException, string? httpMessage)
        : base(innerException.Message, innerException)
    {
        HttpMessage = httpMessage;
    }

    /// <summary>
    /// Message from the controller's error body, if any.
    /// </summary>
    public string? HttpMessage { get; }
}
