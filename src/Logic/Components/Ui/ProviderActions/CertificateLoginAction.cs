/*
 * Holds a certificate login: the certificate list, the chosen certificate and the PIN state.
 * Changing the selection flags the PIN for cleanup. A service response submits the action as it
 * is, without reading anything from the configuration manager.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Service.Exceptions;
using System.Collections.Generic;
using System.Security;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class CertificateLoginAction : AuthenticationLoginAction
    {
        public List<SecureCertificate> Certificates { get; set; }
        public SecureCertificate SelectedCertificate { get; set; }
        public bool UsePinCaching { get; set; }
        public SecureString Pin { get; set; }
        public bool ShowPinUi { get; set; }
        public bool CancelPinUi { get; set; }
        public bool CleanPin { get; set; }
        public bool Refresh { get; set; }

        /// <summary>
        /// Selects the certificate whose Id equals the thumbprint; a miss or a null list leaves no
        /// selection. For example, going from A to B or from A to nothing sets CleanPin, while
        /// choosing A again leaves CleanPin unchanged. CleanPin is only ever set to true here,
        /// never reset.
        /// </summary>
        public void SetCertificateThumbprint(string certificateThumbprint)
        {
            // The previous Id is captured before the lookup, because the comparison below needs
            // the value from before the change.
            var selectedCertificate = SelectedCertificate?.Id;
            SelectedCertificate = Certificates?.Find(cert => cert.Id == certificateThumbprint);
            //If certificate has changed, then we should clean up the pin, if any
            if (selectedCertificate != SelectedCertificate?.Id)
            {
                CleanPin = true;
            }
        }

        public void SetCancelPin()
        {
            Pin = null;
            CancelPinUi = true;
        }

        public override Task ServiceResponseAsync(IConfiguratorManager configurationManager)
        {
            return SubmitAsync();
        }
    }
}
