/*
 * User action that asks for a certificate password. It carries remedy properties and a callback
 * that produces signed data without taking any argument.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class EnterPasswordCertificateAction : UserAction
    {
        public RemedyProperties RemedyProperties { get; init; }
        public Func<SignedData> CreateSignedDataFunction { get; init; }
        public override string Type => "enterPasswordCertificate";
    }
}
