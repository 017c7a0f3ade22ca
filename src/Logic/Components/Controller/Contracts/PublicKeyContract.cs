/*
 * Carries a public key string, empty by default.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class PublicKeyContract
{
    public string PublicKey { get; set; } = string.Empty;
}
