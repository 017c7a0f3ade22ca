namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Payload of a verified DNS names JWT: the controller host names (plain or SHA-256 hashed)
/// allowed to deliver device scripts.
/// </summary>
public class VerifiedDnsNamesContract
{
    public DateTime Expiration { get; set; }
    public List<string> Names { get; set; } = new();
    public List<string> Hashes { get; set; } = new();
}
