namespace Shared.Client.Logic.Provider;

using Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// Key pair generation and certificate assembly for the VPN certificate.
/// </summary>
public class SslProvider : ISslProvider
{
    public KeyPair GenerateKeyPair() => throw new NotImplementedException();

    public string CreateCertificate(KeyPair keyPair, string certificate) => throw new NotImplementedException();
}
