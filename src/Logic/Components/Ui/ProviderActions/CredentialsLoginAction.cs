/*
 * Credentials login. On a service response it fills the username and password from the
 * configuration manager's stored credentials and then submits.
 */
using Shared.Client.App.Interfaces;
using Shared.Cryptography;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class CredentialsLoginAction : AuthenticationLoginAction
    {
        public string Username { get; set; }
        public SecureBytes Password { get; set; }

        public override async Task ServiceResponseAsync(IConfiguratorManager configurationManager)
        {
            var credentials = configurationManager.GetCredentials();
            Username = credentials?.Username;
            // Null credentials leave both fields null, but the submit still happens.
            Password = credentials?.SecurePassword?.Clone();
            // Remember-me is forced on and stored-credential use off, whatever values the flags
            // held before.
            RememberMe = true;
            UseStoredCredentials = false;
            await SubmitAsync();
        }
    }
}
