namespace Shared.Client.Tokens;

/// <summary>
/// The gateway needs a new entitlement token (invalid, expired or revoked).
/// </summary>
public class NewEntitlementTokenRequiredException : Exception
{
    public NewEntitlementTokenRequiredException(string message, Exception innerException, string tokenId)
        : base(message, innerException)
    {
        TokenId = tokenId;
    }

    public string TokenId { get; }
}
