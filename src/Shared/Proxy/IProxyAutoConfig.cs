namespace Shared.Proxy;

// Reads and writes the OS proxy settings.
public interface IProxyAutoConfig
{
    OsProxyConfig GetOsProxyConfig();
    void SetOsProxyConfig(OsProxyConfig osProxyConfig);
}
