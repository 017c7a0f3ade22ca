namespace Shared.Client.Logic.Components.Controller.Types.EndpointTotp;

/// <summary>
/// A time-based one-time password generated on the endpoint, with the end of its validity.
/// </summary>
public record EndpointTotpCode(string Code, DateTimeOffset ValidUntil)
{
    public bool IsValid(DateTimeOffset now) => now < ValidUntil;
}
