/*
 * Like the certificate password action, but its signed-data callback takes a string argument, and
 * the PIN the user enters is kept on the action itself.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class EnterPasswordCertificatePinAction : UserAction
    {
        public RemedyProperties RemedyProperties { get; init; }
        public Func<string, SignedData> CreateSignedDataFunction { get; init; }
        public string Pin { get; set; }
        public override string Type => "enterPasswordCertificatePin";
    }
}
