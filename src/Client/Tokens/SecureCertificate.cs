namespace Shared.Client.Tokens;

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
    /// Pin cached for the certificate (when pin caching is on).
    /// </summary>
    public string? Pin { get; set; }

    /// <summary>
    /// Forgets the cached pin of the certificate.
    /// </summary>
    public void RemoveCertificatePin() => Pin = null;
}
