// Placeholders, with the signatures of the classes the controller, vpndriver and actions branches
// write (TokenProvider, SiteStatusProvider, LocalTextCommunicationFactory, RpcVpnDriver,
// ActionCenter), declared only so that this branch compiles. Delete this file when merging them.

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

    public class SiteStatusProvider : ISiteStatusProvider
    {
        public SiteStatusProvider(ITokenProvider tokenProvider, ICertificateProvider certificateProvider) => throw new NotImplementedException();
        public event Action<SiteConfig>? OnSiteConfigUpdated;
        public bool Suspended { get; set; }
        public SiteConfig? SiteConfig => throw new NotImplementedException();
        public Sites Sites { get; set; } = new();
        public bool ArePrerequisitesFulfilled() => throw new NotImplementedException();
        public List<DisconnectedGateway> PopDisconnectedSites() => throw new NotImplementedException();
        public void SetAllSitesDisconnected() => throw new NotImplementedException();
    }
}

namespace Shared.Client.Logic.Components.VpnDriver
{
    using Shared.Client.Logic.Components.Gateway.Types;
    using Shared.Client.Logic.Components.Sites.Types;
    using Shared.Client.Logic.Components.VpnDriver.Interfaces;
    using Shared.Debug;

    public class LocalTextCommunicationFactory : Shared.Service.Interfaces.ITextCommunicationFactory
    {
        public LocalTextCommunicationFactory(string endpoint) => throw new NotImplementedException();
    }

    public class RpcVpnDriver : IVpnDriver
    {
        public RpcVpnDriver(Shared.Service.Interfaces.ITextCommunicationFactory communicationFactory) => throw new NotImplementedException();
        public event ControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
        public event ControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;
        public event ConnectionChangedDelegate? OnConnectionChanged;
        public event SiteStatusChangedDelegate? OnSiteStatusChanged;
        public event ErrorDelegate? OnError;
        public event NetworkIdleStatusDelegate? OnNetworkIdleStatus;
        public string DriverName => throw new NotImplementedException();
        public bool Connected => throw new NotImplementedException();
        public bool OutOfSync => throw new NotImplementedException();
        public void Connect() => throw new NotImplementedException();
        public void Close() => throw new NotImplementedException();
        public void Dispose() => throw new NotImplementedException();
        public void SetLogLevel(LogLevel logLevel) => throw new NotImplementedException();
        public void SynchronizeSiteConfig(SiteConfig siteConfig) => throw new NotImplementedException();
        public void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites) => throw new NotImplementedException();
        public void SendControlChannelMessage(Contracts.VpnDriverControlChannelMessageContract contract) => throw new NotImplementedException();
    }
}

namespace Shared.Client.Logic.Components.Ui
{
    using Shared.Client.Logic.Components.ClientApps.Types;
    using Shared.Client.Logic.Components.Ui.Interfaces;
    using Shared.Client.Logic.Components.Ui.ProviderActions;

    public class ActionCenter : IActionCenter
    {
        public AppShortcutStore AppShortcutStore => throw new NotImplementedException();
        public event Func<Task>? OnPendingConsumerActionsUpdatedAsync;
        public event WeblinkActivatedDelegate? OnSendWeblink;
        public event SamlLinkDelegate? OnSendSamlLink;
        public event SendCurrentStateDelegate? OnSendCurrentState;
        public List<IAction> GetPendingConsumerActions() => throw new NotImplementedException();
        public IUserAction GetUserActionFromId(string id) => throw new NotImplementedException();
        public void ResetLoginActionProcessing() => throw new NotImplementedException();
        public string? SamlUrl { get; set; }
        public Task AddAsync(UserAction action) => throw new NotImplementedException();
        public Task RemoveAsync(UserAction action) => throw new NotImplementedException();
        public Task RemoveAsync(Type userActionType) => throw new NotImplementedException();
    }
}

