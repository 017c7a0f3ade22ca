/*
 * Wraps a StreamJsonRpc connection to the gateway and turns outgoing calls into request handlers.
 * Each Begin method builds a token or site contract and passes it to BeginRequest. BeginRequest
 * stamps the API version, starts the call with a timeout and returns a
 * ControlChannelRequestHandler at once, which is told the outcome when the call ends. Failures are
 * mapped from gateway error codes to client exceptions that carry the token ids stored by the
 * latest login or token update. Both the Disconnected event and Dispose move Connection to
 * Disconnected.
 */
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Debug;
using Shared.Communication;
using Shared.Communication.Rpc;
using StreamJsonRpc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelClient : IControlChannelClient
    {
        /// <summary>
        /// Owned by this client: Dispose unsubscribes from it and disposes it.
        /// </summary>
        private readonly JsonRpc _rpc;
        private readonly int _apiVersion;
        private readonly string _debugName;

        /// <summary>
        /// Ids of the last claims and entitlement tokens sent. They are read when an error is
        /// converted, so a failure reports the most recently stored ids, not necessarily those of
        /// the failing request.
        /// </summary>
        private string _claimsTokenId;
        private string _entitlementTokenId;

        public ControlChannelClient(JsonRpc rpc, int apiVersion, string debugName)
        {
            // Set to Connected on construction; afterwards only HandleDisconnect changes it.
            Connection = Interfaces.Connection.Connected;
            _apiVersion = apiVersion;
            _debugName = debugName;
            _rpc = rpc;
            // Subscribing here lets a dropped connection move Connection to Disconnected even when
            // no call is in progress.
            _rpc.Disconnected += HandleDisconnect;
        }

        public Interfaces.Connection Connection { get; private set; }

        /// <summary>
        /// Members match the integer codes sent by the gateway by position, starting at zero, so
        /// code 5 casts to ClaimsTokenExpired. Reordering or inserting members changes that
        /// mapping, and codes outside 0 to 9 reach the default branch of the conversion.
        /// </summary>
        private enum ControlChannelErrorCodes
        {
            NoSession,
            ServerError,
            InvalidMessage,
            ClaimsTokenInvalid,
            EntitlementTokenInvalid,
            ClaimsTokenExpired,
            EntitlementTokenExpired,
            EntitlementTokenRevoked,
            ClaimsTokenRevoked,
            UntrustedClaimsTokenInvalid,
        }

        public void Dispose()
        {
            // Unsubscribing first means the handler runs only from the direct call below. That
            // call passes null args, which skips the reason logging but still marks the client
            // disconnected.
            _rpc.Disconnected -= HandleDisconnect;
            _rpc.Dispose();
            HandleDisconnect(default, null);
        }

        public IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken)
        {
            Log.Debug(_debugName.CreateCallerLog($"Begin login request with '{claimsToken.Info.TokenId}'."));

            // Stored before sending so that a rejection can name the token ids.
            _claimsTokenId = claimsToken.Info.TokenId;
            _entitlementTokenId = entitlementToken.TokenInfo.TokenId;

            var body = new AuthTokenContract
            {
                ClaimsToken = claimsToken.Token,
                UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
                EntitlementToken = entitlementToken.Raw
            };
            // The call is typed as bool, but BeginRequest reports only success or failure; the
            // value the gateway returns is not passed on.
            return BeginRequest<bool>("login", body);
        }

        public IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken)
        {
            Log.Debug(_debugName.CreateCallerLog("Begin update-tokens request."));

            // Any token may be null so that only some are updated. A null token keeps its stored
            // id and is sent as a null field.
            if (claimsToken != null)
            {
                _claimsTokenId = claimsToken.Info.TokenId;
            }
            if (entitlementToken != null)
            {
                _entitlementTokenId = entitlementToken.TokenInfo.TokenId;
            }

            var body = new AuthTokenContract
            {
                ClaimsToken = claimsToken?.Token,
                UntrustedClaimsToken = deviceClaimsToken == null ? null : TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
                EntitlementToken = entitlementToken?.Raw
            };
            return BeginRequest<bool>("update-tokens", body);
        }

        public void BeginSendUnreachableSites(IEnumerable<string> siteNames)
        {
            Log.Debug(_debugName.CreateCallerLog("Begin send unreachable sites request."));

            var body = new UnreachableSitesContract
            {
                Sites = siteNames
            };
            BeginRequest<bool>("unreachable-sites", body);
        }

        [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026:Members attributed with RequiresUnreferencedCode may break when trimming", Justification = "Client csprojs have IsTrimmable=false and JsonSerializerIsReflectionEnabledByDefault=true, so the untyped argument is preserved by reflection at runtime.")]
        private ControlChannelRequestHandler BeginRequest<T>(string method, IGatewayContract data)
        {
            // This mutates the caller's contract so that every request carries the client API
            // version.
            data.Version = _apiVersion;
            var handler = new ControlChannelRequestHandler(_debugName);

            CancellationTokenSource timeoutTokenSource = CommunicationHelper.GetTimeoutTokenSource();
            // The call is not awaited: the handler is returned at once and the outcome is
            // delivered later through handler.CreateRequest().Invoke on the default scheduler. The
            // timeout source is disposed once the call completes.
            _rpc.InvokeWithParameterObjectAsync<T>(method, data, timeoutTokenSource.Token).ContinueWith(t =>
            {
                timeoutTokenSource.Dispose();
                Log.Debug(_debugName.CreateCallerLog($"Request '{method}' completed."));

                if (t.IsFaulted)
                {
                    // A faulted task wraps the failure in an AggregateException; the inner
                    // exception holds the RPC error code needed for conversion.
                    var e = t.Exception.InnerException ?? t.Exception;

                    handler.CreateRequest().Invoke(new AsyncRequestResult<bool>(false, ConvertFromErrorCode(e)), method);
                    return;
                }
                // A timeout cancels the call, and it is reported like a lost connection, with an
                // IOException.
                if (t.IsCanceled)
                {
                    handler.CreateRequest().Invoke(new AsyncRequestResult<bool>(false, new IOException()), method);
                    return;
                }
                handler.CreateRequest().Invoke(new AsyncRequestResult<bool>(true), method);
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);

            return handler;
        }

        /// <summary>
        /// RpcException and RemoteInvocationException both carry a numeric code that is cast to the
        /// enum. A lost connection becomes an IOException, the same as the timeout case.
        /// </summary>
        private Exception ConvertFromErrorCode(Exception e)
        {
            if (e is RpcException rpcException)
            {
                return ConvertFromErrorCode((ControlChannelErrorCodes)rpcException.RpcError.Code, rpcException);
            }
            if (e is RemoteInvocationException remoteException)
            {
                return ConvertFromErrorCode((ControlChannelErrorCodes)remoteException.ErrorCode, remoteException);
            }
            if (e is ConnectionLostException)
            {
                return new IOException();
            }
            return null;
        }

        /// <summary>
        /// Expired or revoked claims tokens, and every entitlement token error, ask for a new
        /// token, while an invalid claims token gets its own exception. For example, code 6
        /// (EntitlementTokenExpired) yields NewEntitlementTokenRequiredException carrying the
        /// stored entitlement token id.
        /// </summary>
        private Exception ConvertFromErrorCode(ControlChannelErrorCodes code, Exception e)
        {
            switch (code)
            {
                case ControlChannelErrorCodes.NoSession:
                    return new SessionNotFoundException();
                case ControlChannelErrorCodes.ClaimsTokenInvalid:
                    return new ClaimsTokenInvalidException(code.ToString(), e, _claimsTokenId);
                case ControlChannelErrorCodes.ClaimsTokenExpired:
                case ControlChannelErrorCodes.ClaimsTokenRevoked:
                    return new NewClaimsTokenRequiredException(code.ToString(), e, _claimsTokenId);
                case ControlChannelErrorCodes.EntitlementTokenInvalid:
                case ControlChannelErrorCodes.EntitlementTokenExpired:
                case ControlChannelErrorCodes.EntitlementTokenRevoked:
                    return new NewEntitlementTokenRequiredException(code.ToString(), e, _entitlementTokenId);
                case ControlChannelErrorCodes.UntrustedClaimsTokenInvalid:
                    Log.Warn(_debugName.CreateCallerLog("Gateway did not accept the device claims."));
                    return new InvalidDeviceClaimsException(code.ToString(), e);
                case ControlChannelErrorCodes.ServerError:
                    return new OperationFailedException(_debugName.CreateCallerLog($"Internal Server Error on gateway. {e.Message}."), e);
                // InvalidMessage has no case of its own and lands here along with any unknown
                // code.
                default:
                    return new OperationFailedException(_debugName.CreateCallerLog($"Something is not right. {e.Message}."), e);
            }
        }

        /// <summary>
        /// Runs from the Disconnected event with real args, or from Dispose with null args.
        /// </summary>
        private void HandleDisconnect(object sender, JsonRpcDisconnectedEventArgs args)
        {
            Log.Debug(_debugName.CreateCallerLog("Control channel is disconnected."));

            if (args != null)
            {
                string description = $"Lost JSON-RPC connection: '{args.Description}' ('{args.Reason}')";
                // Stream errors are logged at debug level and every other reason as a warning.
                if (args.Reason == DisconnectedReason.StreamError)
                {
                    Log.Debug(description);
                }
                else
                {
                    Log.Warn(description);
                }
            }

            Connection = Interfaces.Connection.Disconnected;
        }
    }
}
