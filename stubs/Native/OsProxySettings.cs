// Stand-in for the OS's per-user proxy settings (auto-config URL and whether it is on, HTTP proxy,
// overrides), written for this project: this machine has none for the program to change, so they
// are kept in a JSON file of the program's data folder; no file is no proxy settings.
namespace Shared.Proxy;

using Shared.Utility.Json;

public class OsProxySettings(string file) : IProxyAutoConfig
{
    public OsProxyConfig GetOsProxyConfig()
    {
        lock (this)
            return File.Exists(file) ? Serializer.ToObject<OsProxyConfig>(File.ReadAllText(file)) : new OsProxyConfig();
    }

    public void SetOsProxyConfig(OsProxyConfig osProxyConfig)
    {
        lock (this)
            File.WriteAllText(file, Serializer.ToJson(osProxyConfig));
    }
}
