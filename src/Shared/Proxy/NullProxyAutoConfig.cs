namespace Shared.Proxy;

// No OS proxy settings: reports an empty configuration and ignores updates.
public class NullProxyAutoConfig : IProxyAutoConfig
{
    public OsProxyConfig GetOsProxyConfig() => new OsProxyConfig();

    public void SetOsProxyConfig(OsProxyConfig osProxyConfig)
    {
    }
}
