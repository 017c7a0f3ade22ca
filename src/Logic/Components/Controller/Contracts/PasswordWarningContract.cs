/*
 * Password warning text with an optional expiry time.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class PasswordWarningContract
{
    public string Message { get; set; } = string.Empty;
    public DateTime? Expires { get; set; }
}
