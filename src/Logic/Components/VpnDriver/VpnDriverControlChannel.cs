/*
 * Presents one site's share of the driver's shared control channel as a line-based text stream.
 * Messages for all sites arrive through one communication object, and only those carrying this
 * site id are serialized to JSON and queued for ReadMessageAsync. Outgoing text is buffered until
 * a newline, and each complete line is parsed as JSON and forwarded together with the site id. A
 * lost connection, an error for this site, or Dispose cancels the shared token, after which every
 * read fails with IOException.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Threading;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Utility;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriverControlChannel : ITextMessageCommunication, IDisposable
    {
        private readonly string _siteId;
        private readonly CancellationTokenSource _cancellationTokenSource = new();
        /// <summary>
        /// Unbounded, so a write fails only after Dispose has completed the writer.
        /// </summary>
        private readonly Channel<string> _incomingMessages = Channel.CreateUnbounded<string>();
        private readonly IVpnDriverControlChannelCommunication _vpnDriverCommunication;
        /// <summary>
        /// Holds the text received since the last newline. It is read and written only under
        /// _writeLock.
        /// </summary>
        private string _sendBuffer = "";
        private readonly object _writeLock = new();

        public VpnDriverControlChannel(IVpnDriverControlChannelCommunication vpnDriverCommunication, string siteId)
        {
            _siteId = siteId;
            _vpnDriverCommunication = vpnDriverCommunication;
            // All three handlers stay subscribed until Dispose.
            vpnDriverCommunication.OnControlChannelMessageReceived += FilterIncomingMessage;
            vpnDriverCommunication.OnControlChannelErrorReceived += Disconnect;
            vpnDriverCommunication.OnConnectionChanged += ConnectionChanged;
        }

        private void FilterIncomingMessage(string siteId, object message)
        {
            if (siteId != _siteId)
            {
                return;
            }
            string json = Json.Serializer.ToJson(message);
            try
            {
                // The result of TryWrite is ignored, so messages that arrive after Dispose are
                // silently dropped.
                _incomingMessages.Writer.TryWrite(json);
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void ConnectionChanged(bool connected)
        {
            if (!connected)
            {
                // The token source is never replaced, so once the connection is reported lost this
                // instance can no longer read, even after the connection comes back.
                _cancellationTokenSource.Cancel();
            }
        }

        private void Disconnect(string siteId)
        {
            if (siteId != _siteId)
            {
                return;
            }
            _cancellationTokenSource.Cancel();
        }

        public async Task<string> ReadMessageAsync()
        {
            try
            {
                // Once the token is cancelled, ReadAsync fails even if messages are still queued,
                // and the caller sees IOException rather than those messages.
                return await _incomingMessages.Reader.ReadAsync(_cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                throw new IOException($"'{_siteId}': vpnd connection is lost.");
            }
            catch (ChannelClosedException)
            {
                throw new IOException($"'{_siteId}': connection already closed.");
            }
        }

        public void SendMessage(string message)
        {
            lock (_writeLock)
            {
                // Fragments pile up until one contains a newline. Each complete line is sent as one
                // JSON document; the rest stays buffered until its own newline arrives.
                _sendBuffer += message;
                var newline = _sendBuffer.IndexOf('\n');
                if (newline == -1)
                {
                    return;
                }

                var line = _sendBuffer[..newline];
                _sendBuffer = _sendBuffer[(newline + 1)..];
                // A malformed line makes Parse throw, but the line has already been removed from
                // the buffer, so the next call does not retry it.
                var jsonDocument = JsonDocument.Parse(line);
                var controlChannelMessage = new VpnDriverControlChannelMessageContract()
                {
                    SiteId = _siteId,
                    Message = jsonDocument
                };
                _vpnDriverCommunication.SendControlChannelMessage(controlChannelMessage);
                // Recursing with an empty string checks the buffer again, so input like "a\nb\n"
                // sends both lines in one call. The lock can be re-entered by the same thread, so
                // this does not deadlock.
                SendMessage("");
            }
        }

        public Task SendMessageAsync(string message)
        {
            // Runs on the thread pool. The order of concurrent sends depends on which one takes
            // _writeLock first.
            return Task.Run(() => SendMessage(message));
        }

        public void Dispose()
        {
            try
            {
                _vpnDriverCommunication.OnControlChannelMessageReceived -= FilterIncomingMessage;
                _vpnDriverCommunication.OnControlChannelErrorReceived -= Disconnect;
                _vpnDriverCommunication.OnConnectionChanged -= ConnectionChanged;
                _cancellationTokenSource.Cancel();
                // Cancelling before completing means blocked readers get the lost-connection
                // IOException, and later writes are refused.
                _incomingMessages.Writer.Complete(null);
            }
            catch (ThreadAbortException)
            {
            }
        }
    }
}
