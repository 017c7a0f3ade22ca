namespace Shared.Client.Tokens;

public class ConnectionBrokerInfo
{
    public string Name { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
}
