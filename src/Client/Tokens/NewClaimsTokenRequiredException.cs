namespace Shared.Client.Tokens;

/// <summary>
/// The gateway needs a new claims token (expired or revoked).
/// </summary>
public class NewClaimsTokenRequiredException : Exception
{
    public NewClaimsTokenRequiredException(string message, Exception innerException, string tokenId)
        : base(message, innerException)
    {
        TokenId = tokenId;
    }

    public string TokenId { get; }
}
