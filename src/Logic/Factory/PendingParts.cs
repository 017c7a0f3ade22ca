// Placeholder for the controller branch's TokenProvider. Delete this file when merging it.

namespace Shared.Client.Logic.Provider
{
    using Shared.Client.Logic.Components.Gateway.Types;
    using Shared.Client.Logic.Components.Sites.Types;
    using Shared.Client.Logic.Provider.Interfaces;
    using Shared.Client.Tokens;

    public class TokenProvider : ITokenProvider
    {
        public ClaimsToken? ClaimsToken { get; set; }
        public TokenValidity ClaimsTokenValidity { get; set; }
        public TokenValidity EntitlementTokensValidity { get; set; }
        public AuthenticationData? AuthenticationData { get; set; }
        public AuthorizationData? AuthorizationData { get; set; }
    }
}
