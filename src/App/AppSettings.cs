namespace Shared.Client.App;

using Shared.Client.App.Connection.LiveApps.Contract.OutgoingContracts;
using Shared.Client.App.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Proxy;

/// <summary>
/// Client settings shared with the UI.
/// </summary>
public class AppSettings
{
    public ClientType ClientType { get; set; }
    public string CryptoKey { get; set; } = "";
    public UpdateClientData UpdateClientData { get; set; } = new();
    public SwitchingProfileInformation LastProfileSwitch { get; set; } = new();
    public bool AutoSaml { get; set; }
    public bool NoIntroMessage { get; set; }
    public bool AutoStart { get; set; }
    public bool PinCaching { get; set; }
    public string? BrowserHost { get; set; }
    public bool UserApprovalVerified { get; set; }
    /// <summary>Local endpoint (host:port) of the VPN driver's JSON-RPC.</summary>
    public string VpnDriverEndpoint { get; set; } = "127.0.0.1:47100";
    /// <summary>Deploy sites to the built-in proxy driver instead of the VPN driver.</summary>
    public bool UseProxyDriver { get; set; }
    /// <summary>The OS proxy settings that the proxy driver points at its PAC while signed in and restores at logout.</summary>
    public IProxyAutoConfig ProxyAutoConfig { get; set; } = new NullProxyAutoConfig();
    /// <summary>Local address the controller connections are bound to; null lets the system choose.</summary>
    public string? SourceAddress { get; set; }
}
