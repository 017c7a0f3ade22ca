namespace Shared.Proxy;

public class OsProxyConfig
{
    public string AutoConfigUrl { get; set; } = "";
    public bool IsAutoConfigUrlEnabled { get; set; }
    public OsProxySetting HttpProxy { get; set; } = new();
    public int TotalProxies { get; set; }
    public string? ProxyOverride { get; set; }

    // Content of the PAC script at AutoConfigUrl; empty when no PAC URL is in use.
    public string GetProxyAutoConfigScript()
    {
        if (!IsAutoConfigUrlEnabled || string.IsNullOrEmpty(AutoConfigUrl))
            return string.Empty;
        throw new NotImplementedException();
    }
}
