/*
 * Holds a certificate string that stays null when not provided.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class CertificateContract
{
    public string? Certificate { get; set; }
}
