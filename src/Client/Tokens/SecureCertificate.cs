namespace Shared.Client.Tokens;

using System.Security;

/// <summary>
/// A client certificate of the system's certificate store, possibly protected by a pin.
/// </summary>
public class SecureCertificate
{
    /// <summary>
    /// Thumbprint of the certificate.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// The certificate's subject name, shown to the user.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The pin entered for the certificate, if any.
    /// </summary>
    public SecureString? Pin { get; set; }

    /// <summary>
    /// Forgets the cached pin of the certificate.
    /// </summary>
    public void RemoveCertificatePin()
    {
        Pin?.Dispose();
        Pin = null;
    }
}
