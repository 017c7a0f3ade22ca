/*
 * Mutable holder for a session's claims token, token validities, and authentication and
 * authorization data; every member can be read and replaced.
 */
namespace Shared.Client.Logic.Provider.Interfaces;

using Shared.Client.Tokens;

public interface ITokenProvider
{
    ClaimsToken? ClaimsToken { get; set; }
    TokenValidity ClaimsTokenValidity { get; set; }
    TokenValidity EntitlementTokensValidity { get; set; }
    AuthenticationData? AuthenticationData { get; set; }
    AuthorizationData? AuthorizationData { get; set; }
}
