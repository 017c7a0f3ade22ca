namespace Shared.Client.Tokens;

/// <summary>
/// The gateway rejected the claims token as invalid.
/// </summary>
public class ClaimsTokenInvalidException : Exception
{
    public ClaimsTokenInvalidException(string message, Exception innerException, string tokenId)
        : base(message, innerException)
    {
        TokenId = tokenId;
    }

    public string TokenId { get; }
}
