namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// PEM encoded key pair; the private key stays on the client.
/// </summary>
public class KeyPair
{
    public KeyPair(string publicKey, string privateKey)
    {
        PublicKey = publicKey;
        PrivateKey = privateKey;
    }

    public string PublicKey { get; }
    public string PrivateKey { get; }
}
