namespace Shared.Client.Tokens.Interfaces;

/// <summary>
/// Parsed content common to the claims and entitlement tokens.
/// </summary>
public interface ITokenInfo
{
    string TokenId { get; }
}
