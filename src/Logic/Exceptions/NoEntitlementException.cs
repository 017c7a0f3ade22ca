namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// The controller granted no entitlement token.
/// </summary>
public class NoEntitlementException : Exception
{
    public NoEntitlementException()
        : base("No entitlement token was granted.")
    {
    }
}
