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
    private AuthenticationData? _authenticationData;

    /// <summary>
    /// A new authentication also brings the claims token the session uses from then on.
    /// </summary>
    public AuthenticationData? AuthenticationData
    {
        get => _authenticationData;
        set
        {
            _authenticationData = value;
            if (value != null)
            {
                ClaimsToken = value.ClaimsToken;
            }
        }
    }

    public AuthorizationData? AuthorizationData { get; set; }
}
