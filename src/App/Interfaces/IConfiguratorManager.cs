namespace Shared.Client.App.Interfaces;

using Shared.Client.Logic.IdentityProviders;

public interface IConfiguratorManager
{
    Credentials? GetCredentials();
}
