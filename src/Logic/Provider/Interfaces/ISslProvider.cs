namespace Shared.Client.Logic.Provider.Interfaces;

public interface ISslProvider
{
    KeyPair GenerateKeyPair();

    /// <summary>
    /// Combines the key pair with the certificate the controller signed for it.
    /// </summary>
    string CreateCertificate(KeyPair keyPair, string certificate);
}
