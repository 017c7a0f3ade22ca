namespace Shared.Client.Tokens;

public class Entitlement
{
    public string Name { get; set; } = string.Empty;
    public List<string> PolicyNames { get; set; } = new();
}
