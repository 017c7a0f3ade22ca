/*
 * Abstract base for login actions that authenticate a user. It adds remember-me, stored-credential
 * and auto-login flags on top of the base login behaviour.
 */
using Shared.Client.App.Interfaces;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public abstract class AuthenticationLoginAction : LoginAction, IAuthenticationsAction
    {
        public bool RememberMe { get; set; }
        public bool UseStoredCredentials { get; set; }
        public bool AutoLoginOngoing { get; set; }

        protected AuthenticationLoginAction()
        {
        }
    }
}
