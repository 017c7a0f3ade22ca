/*
 * A login's username and password, as plain text and optionally as SecureBytes; the strings
 * default to empty.
 */
namespace Shared.Client.Logic.IdentityProviders;

using Shared.Cryptography;

public class Credentials
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public SecureBytes? SecurePassword { get; set; }
}
