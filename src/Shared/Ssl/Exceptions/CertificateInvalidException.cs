/*
 * Reports a bad certificate; InvalidCa tells whether the CA certificate or the certificate itself
 * failed, and it picks the message.
 */
namespace Shared.Ssl.Exceptions;

public class CertificateInvalidException : Exception
{
    public CertificateInvalidException(bool invalidCa)
        : base(invalidCa ? "The CA certificate is invalid." : "The certificate is invalid.")
    {
        InvalidCa = invalidCa;
    }

    public bool InvalidCa { get; }
}
