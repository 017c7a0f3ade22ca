/*
 * Base for login actions. Authenticating mirrors the processing flag, and submitting records
 * whether to go to login. PlapResponseAsync forwards to the overridable ServiceResponseAsync.
 */
using Shared.Client.App.Interfaces;
using Shared.Service.Exceptions;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public abstract class LoginAction : ProcessingAction, ILoginAction
    {
        public bool GoToLogin { get; private set; }

        public bool Authenticating
        {
            get => Processing;
            set => Processing = value;
        }

        public async Task SubmitWithLinksAsync(bool goToLogin = false)
        {
            // GoToLogin is set before the submission starts, so it already holds the requested
            // value while the submission runs.
            GoToLogin = goToLogin;
            await SubmitWithProcessingAsync().ConfigureAwait(false);
        }

        public Task PlapResponseAsync(IConfiguratorManager configurationManager)
        {
            return ServiceResponseAsync(configurationManager);
        }

        /// <summary>
        /// Without an override, every service or Plap response fails with
        /// ProviderNotSupportedException.
        /// </summary>
        public virtual Task ServiceResponseAsync(IConfiguratorManager configurationManager)
        {
            throw new ProviderNotSupportedException("Identity provider is not supported");
        }
    }
}
