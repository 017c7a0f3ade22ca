/*
 * Receives JSON-RPC calls started by the gateway and forwards them as typed objects to the
 * IControlChannelRemedyEvents receiver given at construction. Most methods bound by a
 * JsonRpcMethod name take the whole params object as one JsonNode and convert it with
 * ConvertToContract. They then build the value the receiver expects. Remedy prompts, display
 * messages and token or session notices map one to one onto receiver calls, while the one-of call
 * fans out into several. A RemoteInvocationException thrown here sends its code and message back
 * to the caller as the JSON-RPC error.
 */
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Utility.Json;
using StreamJsonRpc;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelClientRpcService
    {
        /// <summary>
        /// Assigned only in the constructor, and every handler calls it without a null check.
        /// </summary>
        private IControlChannelRemedyEvents _receiver;

        public ControlChannelClientRpcService(IControlChannelRemedyEvents receiver)
        {
            _receiver = receiver;
        }

        /// <summary>
        /// UseSingleObjectParameterDeserialization binds the request's params object as a whole to
        /// the single node parameter, instead of matching its properties to parameter names.
        /// </summary>
        [JsonRpcMethod("gateway-config-relay", UseSingleObjectParameterDeserialization = true)]
        public void GatewayConfigRelay(JsonNode node)
        {
            var contract = ConvertToContract<GatewayConfigRelayContract>(node);
            // Gateways must be non-null here, or the log line throws before the receiver is
            // called.
            Log.Debug($"Received gateway config relay with '{contract.Gateways.Count}' gateways");
            _receiver.HandleGatewayConfigRelay(new GatewayConfigRelay(contract.Gateways));
        }

        [JsonRpcMethod("remedy-actions-one-of", UseSingleObjectParameterDeserialization = true)]
        public async Task RemedyActionsOneOfAsync(JsonNode node)
        {
            var contract = ConvertToContract<OneOfContract>(node);
            Log.Debug($"Received one-of with groupId: '{contract.GroupId}', actionCount: {contract.Actions.Count}");
            // Actions run in the order sent, each awaited before the next starts, and an action
            // whose type matches no case is skipped. All of them share the contract's group id and
            // display name.
            foreach (var action in contract.Actions)
            {
                switch (action.Type)
                {
                    case "display-message":
                        await _receiver.HandleDisplayMessageAsync(new RemedyDisplayMessage(action.Message, action.ActionIdentifier, contract.GroupId));
                        break;
                    case "otp-authentication":
                        // The OTP provider id is converted to a Guid here, the password case
                        // passes it unchanged, and the reason case uses Guid.Empty. A value the
                        // Guid constructor rejects throws and stops the remaining actions.
                        await _receiver.HandleOtpAsync(new RemedyOtp(action.Message, new RemedyProperties(action.ClaimSuffix, new Guid(action.ProviderId), contract.DisplayName), action.ActionIdentifier, contract.GroupId));
                        break;
                    case "password-authentication":
                        await _receiver.HandleEnterPasswordAsync(new RemedyEnterPassword(action.Message, new RemedyProperties(action.ClaimSuffix, action.ProviderId, contract.DisplayName), action.ActionIdentifier, contract.GroupId));
                        break;
                    case "reason":
                        await _receiver.HandleReasonAsync(new RemedyReason(action.Message, new RemedyProperties(action.ClaimSuffix, Guid.Empty, contract.DisplayName), action.ActionIdentifier, contract.GroupId));
                        break;
                }
            }
        }

        [JsonRpcMethod("display-message", UseSingleObjectParameterDeserialization = true)]
        public async Task DisplayMessageAsync(JsonNode node)
        {
            var contract = ConvertToContract<DisplayMessageContract>(node);
            Log.Debug("Display Message '" + contract.Message + "'");
            await _receiver.HandleDisplayMessageAsync(new RemedyDisplayMessage(contract.Message, contract.ActionIdentifier));
        }

        [JsonRpcMethod("otp-authentication", UseSingleObjectParameterDeserialization = true)]
        public async Task OtpAuthenticationAsync(JsonNode node)
        {
            var contract = ConvertToContract<RemedyContract>(node);
            Log.Debug("On Otp '" + contract.ProviderId + "'");
            // Unlike the one-of path, the single remedy calls take their display text from
            // ParseRemedyName.
            await _receiver.HandleOtpAsync(new RemedyOtp(contract.Message, new RemedyProperties(contract.ClaimSuffix, new Guid(contract.ProviderId), ParseRemedyName(contract)), contract.ActionIdentifier));
        }

        [JsonRpcMethod("password-authentication", UseSingleObjectParameterDeserialization = true)]
        public async Task PasswordAuthenticationAsync(JsonNode node)
        {
            var contract = ConvertToContract<RemedyContract>(node);
            Log.Debug("On EnterPassword '" + contract.Message + "'");
            await _receiver.HandleEnterPasswordAsync(new RemedyEnterPassword(contract.Message, new RemedyProperties(contract.ClaimSuffix, contract.ProviderId, ParseRemedyName(contract)), contract.ActionIdentifier));
        }

        [JsonRpcMethod("reason", UseSingleObjectParameterDeserialization = true)]
        public async Task ReasonAsync(JsonNode node)
        {
            var contract = ConvertToContract<RemedyContract>(node);
            Log.Debug("On Reason '" + contract.Message + "'");
            // Reason prompts carry no provider id, so Guid.Empty is passed.
            await _receiver.HandleReasonAsync(new RemedyReason(contract.Message, new RemedyProperties(contract.ClaimSuffix, Guid.Empty, ParseRemedyName(contract)), contract.ActionIdentifier));
        }

        [JsonRpcMethod("token-renewal-notification", UseSingleObjectParameterDeserialization = true)]
        public void TokenRenewalNotification(JsonNode node)
        {
            var contract = ConvertToContract<TokenRenewalNotificationContract>(node);
            Log.Debug("On Token renewal notification '" + contract.Id + "'");
            _receiver.HandleTokenRenewal(new TokenRenewal(contract.Id, contract.TimeLeft));
        }

        [JsonRpcMethod("token-revocation", UseSingleObjectParameterDeserialization = true)]
        public void TokenRevocation(JsonNode node)
        {
            var contract = ConvertToContract<TokenRevocationContract>(node);
            Log.Debug("On Token revocation notification '" + contract.Id + "'");
            _receiver.HandleTokenRevocation(new TokenRevocation(contract.Id, contract.Reason, contract.TimeLeft));
        }

        [JsonRpcMethod("session-removed", UseSingleObjectParameterDeserialization = true)]
        public void SessionRemoved(JsonNode node)
        {
            var contract = ConvertToContract<SessionRemovedContract>(node);
            Log.Debug("On Session removed notification '" + contract.Reason + "'");
            _receiver.HandleSessionRemoved(new SessionRemoved(contract.Reason));
        }

        /// <summary>
        /// There is no single-object option here, so StreamJsonRpc binds the params to the apps
        /// parameter by its ordinary name or position matching instead of reading them as one node.
        /// </summary>
        [JsonRpcMethod("app-update")]
        public void AppUpdate(Dictionary<string, AppContract> apps)
        {
            // Serializing the whole dictionary only for a log line costs time, so it happens only
            // when debug logging is on.
            if (Log.IsDebugEnabled)
            {
                Log.Debug("On Apps Update notification '" + Serializer.ToJson(apps) + "'");
            }
            _receiver.HandleAppUpdate(new AppsContract { Apps = apps });
        }

        [JsonRpcMethod("send-logs", UseSingleObjectParameterDeserialization = true)]
        public void SendLogs(JsonNode node)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug("On Send Logs notification '" + Serializer.ToJson(node) + "'");
            }

            // Conversion sits outside the try, so a malformed request reaches the caller as the
            // invalid-request error and not as a log-collection failure.
            var contract = ConvertToContract<SendLogsContract>(node);
            try
            {
                _receiver.HandleSendLogs(contract.Id, contract.Hostname);
            }
            catch (NotImplementedException)
            {
                throw new RemoteInvocationException("Log collection is not supported on this Client.", -33000, errorData: null);
            }
            catch (Exception e)
            {
                // The full exception goes to the local log, while the caller gets only its
                // message.
                Log.Error("Failed to collect logs. " + e);
                throw new RemoteInvocationException("Failed to collect logs. " + e.Message, -32000, errorData: null);
            }
        }

        private static string ParseRemedyName(RemedyContract contract)
        {
            // Name wins when it is non-empty; a null or empty Name falls back to DisplayName. For
            // example, Name "" and DisplayName "Second factor" gives "Second factor".
            return string.IsNullOrEmpty(contract.Name) ? contract.DisplayName : contract.Name;
        }

        private static T ConvertToContract<T>(JsonNode node)
        {
            // A null node or a JSON null literal deserializes to null and is rejected below with
            // -32600, the JSON-RPC invalid request code.
            T c = System.Text.Json.JsonSerializer.Deserialize<T>(node);
            if (c != null) { return c; }
            Log.Warn("Failed to convert control channel contract.");
            throw new RemoteInvocationException("Invalid request", -32600, errorData: null);
        }
    }
}
