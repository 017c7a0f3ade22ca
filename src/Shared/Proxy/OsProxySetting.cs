/*
 * One proxy entry: whether it is on, plus its server host and port.
 */
namespace Shared.Proxy;

public class OsProxySetting
{
    public bool IsEnabled { get; set; }
    public string Server { get; set; } = "";
    public int Port { get; set; }
}
