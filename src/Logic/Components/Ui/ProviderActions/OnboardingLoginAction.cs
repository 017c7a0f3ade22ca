/*
 * Abstract login action whose service and Plap responses fail with
 * OnboardingProviderNotSupportedException instead of the base exception.
 */
using Shared.Client.App.Interfaces;
using Shared.Service.Exceptions;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public abstract class OnboardingLoginAction : LoginAction
    {
        public override Task ServiceResponseAsync(IConfiguratorManager configurationManager)
        {
            throw new OnboardingProviderNotSupportedException("On-boarding with two-factor authentication is not supported");
        }
    }
}
