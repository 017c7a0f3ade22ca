namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Data signed with the user's certificate, sent with the enter-password contract.
/// </summary>
public class SignedData
{
}
