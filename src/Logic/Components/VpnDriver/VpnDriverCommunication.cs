/*
 * Links this client to the VPN driver over JSON-RPC. Outgoing commands go through SendNotification
 * or SendRequest on a VpnRpc built around a VpnDriverRpcService that is given this instance, and
 * the public Handle methods turn driver input into events. IOException, TaskCanceledException and
 * AggregateException from the transport become a Disconnected status plus a new IOException that
 * keeps only the message. If the multi-user filter is enabled at construction, it gets an IP
 * mapping on Deploy, and the mapping is removed on undeploy, on close and whenever the link is
 * handled as disconnected.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using StreamJsonRpc;
using Shared.Debug;
using Shared.Utility;
using Shared.Base.Exceptions;
using Shared.Service.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Communication.Rpc;
using Shared.Ssl;
using IError = Shared.Client.Logic.Components.VpnDriver.Interfaces.ErrorDelegate;
using SiteStatusChangedDelegate = Shared.Client.Logic.Components.VpnDriver.Interfaces.SiteStatusChangedDelegate;
using IStatusChanged = Shared.Client.Logic.Components.VpnDriver.Interfaces.CommunicationStatusChangedDelegate;
using IControlChannelMessageReceived = Shared.Client.Logic.Components.VpnDriver.Interfaces.ControlChannelMessageReceivedDelegate;
using IControlChannelErrorReceived = Shared.Client.Logic.Components.VpnDriver.Interfaces.ControlChannelErrorReceivedDelegate;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Vpn;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.Gateway.Types;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriverCommunication
    {
        public delegate void PauseOrResumeDelegate(bool pause);
        public delegate void NetworkIdleStatusDelegate(uint secondsIdle);

        /// <summary>
        /// Set only when the shim reports OK at construction. Every add or remove of a mapping
        /// checks it first.
        /// </summary>
        private readonly bool _isMultiClient;
        private readonly VpnRpc _rpc;

        public event IError OnError;
        public event SiteStatusChangedDelegate OnSiteStatusChanged;
        public event IStatusChanged OnStatusChanged;
        public event IControlChannelMessageReceived OnSendToMessageReceived;
        public event IControlChannelErrorReceived OnSendToErrorReceived;
        public event PauseOrResumeDelegate OnPauseOrResumeReceived;
        public event NetworkIdleStatusDelegate OnNetworkIdleStatusReceived;

        public VpnDriverCommunication(ITextCommunicationFactory vpnDriverCommunicationFactory)
        {
            var receiver = new VpnDriverRpcService(this);

            _rpc = new VpnRpc(receiver, vpnDriverCommunicationFactory);
            // A disconnect reported by the RPC layer takes the same path as a local failure:
            // status goes to Disconnected and the mapping is removed.
            _rpc.OnDisconnected += HandleDisconnect;

            var result = SslWrapper.shim_mum_enable();
            // NO_DLL is treated as plain single-user mode and is not logged. Any other result
            // besides OK leaves _isMultiClient false but logs a warning.
            if (result == SslWrapper.ShimMumResult.OK)
            {
                _isMultiClient = true;
                Log.Info("Multi-user mode enabled");
            }
            else if (result != SslWrapper.ShimMumResult.NO_DLL)
            {
                Log.Warn($"Multi-user install found, but filter failed to load, error={result}");
            }
        }

        public void HandlePauseResume(bool pause)
        {
            var log = pause ? "Pause" : "Resume";
            Log.Info($"'{log}' received from the driver.");
            OnPauseOrResumeReceived?.Invoke(pause);
        }

        public void HandleNetworkIdleStatus(uint secondsIdle)
        {
            Log.Debug($"Network being idle for {secondsIdle} seconds received from the driver.");
            OnNetworkIdleStatusReceived?.Invoke(secondsIdle);
        }

        public void Connect()
        {
            _rpc.Connect();
            // Connected is reported before hello is sent. If hello fails, SendNotification has
            // already switched the status to Disconnected, and HandleHello only logs the error, so
            // Connect does not throw.
            SetStatus(VpnDriverCommunicationStatus.Connected);
            HandleHello();
        }

        private void MumRemoveMapping()
        {
            if (_isMultiClient)
            {
                Log.Info("Removing multi-user mapping");
                SslWrapper.shim_mum_remove_mapping();
            }
        }
        
        private void MumAddMapping(string ip)
        {
            // A null IP skips the mapping without logging anything.
            if (_isMultiClient && ip != null)
            {
                Log.Info("Adding multi-user mapping for " + ip);
                SslWrapper.shim_mum_add_mapping(ip);
            }
        }

        public void Close()
        {
            // Status goes to Disconnected before the link is closed, so subscribers see it even if
            // Close throws. The mapping removal after Close repeats the one inside
            // HandleDisconnect.
            HandleDisconnect();
            _rpc.Close();
            MumRemoveMapping();
        }

        public void Deploy(SiteConfig siteConfig)
        {
            Log.Trace("deploy");
            SendRequest("deploy", siteConfig);
            // Only the first site's allocated IPv4 is mapped. The mapping runs only after the
            // deploy request returned, so a request that throws leaves no mapping.
            MumAddMapping(siteConfig.Sites[0].AllocatedIpv4);
        }

        public void UnDeploy()
        {
            Log.Trace("undeploy");
            SendNotification("undeploy");
            MumRemoveMapping();
        }

        public void Disconnect(DisconnectedGateway disconnectedGateway)
        {
            Log.Trace("disconnect");
            SendNotification("disconnect", disconnectedGateway);
        }

        public void SetLogLevel(LogLevel logLevel)
        {
            Log.Trace("setloglevel");

            var parameter = logLevel.ToString();
            // The driver answers with an int, and 0 means success. A remote error is turned into
            // default(int) = 0 by SendRequest<T> after OnError fires, so it never reaches the
            // throw below.
            var result = SendRequest<int>("setloglevel", parameter);
            if (result != 0)
            {
                throw new OperationFailedException("Couldn't set loglevel");
            }
        }

        public void LogExtraInfo()
        {
            Log.Trace("log-extra-info");
            try
            {
                // Waits at most one second. Any failure is only logged here, but a transport
                // failure will still have closed _rpc and set Disconnected inside SendRequest.
                SendRequest("log-extra-info", timeoutMilliseconds: 1000);
            }
            catch (Exception)
            {
                Log.Warn("Failed to request logging of extra information.");
            }
        }

        private void HandleDisconnect()
        {
            SetStatus(VpnDriverCommunicationStatus.Disconnected);
            MumRemoveMapping();
        }

        private void SetStatus(VpnDriverCommunicationStatus status)
        {
            NotifyOnStatusChanged(status);
        }

        private void SendNotification(string method, object parameter = null)
        {
            try
            {
                _rpc.Notification(method, parameter);
            }
            catch (Exception e) when (
            e is System.IO.IOException ||
           e is TaskCanceledException ||
           e is AggregateException)
            {
                // The link is marked disconnected before the exception is rethrown, so subscribers
                // learn of the loss even if the caller swallows the IOException.
                HandleDisconnect();
                throw new System.IO.IOException(e.Message);
            }
        }

        private void SendRequest(string method, object parameters = null, int? timeoutMilliseconds = null)
        {
            try
            {
                _rpc.Request(method, parameters, timeoutMilliseconds);
            }
            catch (AggregateException e) when (e.InnerException is RemoteInvocationException remoteInvocationException)
            {
                // A driver-side error arrives as an AggregateException wrapping
                // RemoteInvocationException. It fires OnError with the code cast to VpnErrorCode
                // and is rethrown as RpcException, and the link stays open. Other
                // AggregateExceptions fall through to the next clause.
                HandleError((VpnErrorCode)remoteInvocationException.ErrorCode, remoteInvocationException.Message);
                throw new RpcException(new RpcError()
                {
                    Code = remoteInvocationException.ErrorCode,
                    Message = remoteInvocationException.Message
                });
            }
            catch (Exception e) when (
            e is System.IO.IOException ||
           e is TaskCanceledException ||
           e is AggregateException)
            {
                // Unlike the other two helpers, this path also closes the RPC link before
                // reporting Disconnected.
                _rpc?.Close();
                HandleDisconnect();
                throw new System.IO.IOException(e.Message);
            }
        }

        private T SendRequest<T>(string method, params object[] parameters)
        {
            try
            {
                return _rpc.Request<T>(method, parameters);
            }
            catch (RemoteInvocationException e)
            {
                // Here the remote error is caught unwrapped. After OnError fires, the caller gets
                // default(T) instead of an exception.
                HandleError((VpnErrorCode)e.ErrorCode, e.Message);
                return default;
            }
            catch (Exception e) when (
            e is System.IO.IOException ||
           e is TaskCanceledException ||
           e is AggregateException)
            {
                HandleDisconnect();
                throw new System.IO.IOException(e.Message);
            }
        }

        public void HandleOnLogDelegate(string logMessage)
        {
            Log.Debug($"Log:{logMessage}");
        }

        public void HandleError(VpnErrorCode vpnErrorCode, string message)
        {
            OnError?.Invoke(vpnErrorCode, message);
        }

        public void HandleOnStatusDelegate(Dictionary<string, SiteStatus> sites, string ip4, string ip6)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"OnStatus: '{Json.Serializer.ToJson(sites)}'");
            }

            // The raw dictionary is wrapped in a Sites object before the addresses are passed on
            // with it.
            NotifyOnSiteStatusesChanged(new Sites.Types.Sites(sites), ip4, ip6);
        }

        public void SendToMessage(VpnDriverControlChannelMessageContract contract)
        {
            if (Log.IsTraceEnabled)
            {
                Log.Trace($"'{Json.Serializer.ToJson(contract)}'");
            }
            // Every outgoing control-channel message gets the same fixed id, which overwrites
            // whatever the caller set.
            contract.Id = "staticid";
            SendNotification("send-to", contract);
        }

        public void HandleOnSendToMessage(string id, string siteId, object message)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"'{id}', '{siteId}', '{Json.Serializer.ToJson(message)}'");
            }
            // The id is only logged. Subscribers receive just the site id and the message.
            OnSendToMessageReceived?.Invoke(siteId, message);
        }

        public void HandleOnSendToError(string id, string siteId)
        {
            Log.Debug($"'{id}', '{siteId}'");
            OnSendToErrorReceived?.Invoke(siteId);
        }

        public void HandleHello()
        {
            try
            {
                // Only IOException is caught, which covers every transport failure
                // SendNotification rethrows. The status has already changed to Disconnected by
                // then.
                SendNotification("hello");
            }
            catch (System.IO.IOException e)
            {
                Log.Warn($"Unable to send notification '{e.Message}'");
            }
        }

        private void NotifyOnSiteStatusesChanged(Sites.Types.Sites sites, string ip4, string ip6)
        {
            OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
        }

        private void NotifyOnStatusChanged(VpnDriverCommunicationStatus status)
        {
            OnStatusChanged?.Invoke(status);
        }
    }
}
