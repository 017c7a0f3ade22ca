namespace Shared.Client.Logic.Provider;

using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;

/// <summary>
/// The tokens of one session, as the controller last gave them.
/// </summary>
public class TokenProvider : ITokenProvider
{
    public ClaimsToken? ClaimsToken { get; set; }
    public TokenValidity ClaimsTokenValidity { get; set; }
    public TokenValidity EntitlementTokensValidity { get; set; }
    public AuthenticationData? AuthenticationData { get; set; }
    public AuthorizationData? AuthorizationData { get; set; }
}
