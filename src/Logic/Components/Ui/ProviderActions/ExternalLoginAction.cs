/*
 * Login action for an external identity provider. It keeps the inherited service response, which
 * throws ProviderNotSupportedException.
 */
using Shared.Client.App.Interfaces;
using Shared.Service.Exceptions;
using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class ExternalLoginAction : AuthenticationLoginAction
    {
        public bool LoginInProgress { get; set; }
        public string Username { get; set; }
        public string Provider { get; set; }
        public bool SwitchUser { get; set; }
        public Guid? LiveAppInstance { get; set; }
    }
}
