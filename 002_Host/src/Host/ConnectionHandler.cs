/*
 * Wraps a hub connection over HTTP that runs either as a host or as a client and turns incoming
 * traffic into two events: StatusChanged for a fixed set of status strings and MessageReceived for
 * everything else. ConnectAsHost or ConnectAsClient builds the shared static Connection, registers
 * the server callbacks and waits for a "startedAs..." reply before it changes ConnectionStatus. A
 * host raises MessageReceived as soon as a relayed message arrives. A client queues each message
 * in a MessageStorage, and a background thread releases the queued messages in Index order.
 * Outgoing non-status messages carry a running index, and status messages are sent with index 0.
 */
using Microsoft.AspNetCore.SignalR.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Host
{
    public class ConnectionHandler : IDisposable
    {
        private MessageStorage _MessageStorage = null;

        /// <summary>
        /// Static, so every ConnectionHandler instance shares one hub connection, and each Connect
        /// call replaces it for all of them.
        /// </summary>
        private static HubConnection Connection { get; set; } = null;

        public string ServerURI { get; private set; } = string.Empty;

        public event EventHandler<RemoteEventArgs> MessageReceived;

        public event EventHandler<StatusEventArgs> StatusChanged;

        public enum ConnectionTypes
        {
            Host,
            Client,
            Disconnected,
        }

        public ConnectionTypes ConnectionStatus { get; private set; } = ConnectionTypes.Disconnected;

        /// <summary>
        /// One counter numbers both broadcasts and direct sends. It is incremented before each
        /// non-status send, so the first numbered message carries 1.
        /// </summary>
        private ulong BroadcastMessageIndex { get; set; }

        public string UserId { get; private set; }

        public ConnectionHandler(string ServerAddress, string ServerPort)
        {
            string _ServerAddress = string.IsNullOrEmpty(ServerAddress) ? GetLocalIPAddress() : ServerAddress;
            string _ServerPort = string.IsNullOrEmpty(ServerPort) ? "8092" : ServerPort;

            ServerURI = $"http://{_ServerAddress}:{_ServerPort}/talvoLiaHub";
        }

        public static Platform GetPlatform()
        {
            Platform _ReturnValue = Platform.Windows;

            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Unix:
                    // Well, there are chances MacOSX is reported as Unix instead of MacOSX.
                    // Instead of platform check, we'll do a feature checks (Mac specific root folders)
                    if (System.IO.Directory.Exists("/Applications")
                        && System.IO.Directory.Exists("/System")
                        && System.IO.Directory.Exists("/Users")
                        && System.IO.Directory.Exists("/Volumes"))
                        _ReturnValue = Platform.Mac;
                    else
                        _ReturnValue = Platform.Linux;
                    break;

                case PlatformID.MacOSX:
                    _ReturnValue = Platform.Mac;
                    break;

                default:
                    break;
            }

            return _ReturnValue;
        }


        public enum Platform
        {
            Windows,
            Linux,
            Mac
        }

        /// <summary>
        /// Always returns the literal "localhost", whatever network interfaces the machine has.
        /// </summary>
        public string GetLocalIPAddress()
        {
            return "localhost";
        }

        #region Connect/Disconnect

        public async Task ConnectAsHost(string ConnectionNumber = null)
        {
            // The handlers below must be registered before StartAsync so that the "startedAsHost"
            // reply cannot arrive unhandled.
            Connection = new HubConnectionBuilder()
               .WithUrl(ServerURI)
               .Build();

            Connection.Closed += Connection_Closed;

            Connection.On<string, string, ulong, string>("messageRelayed", Message_Relayed);

            // ConnectionStatus changes only when the server sends this callback, not when
            // StartAsHost returns, so the status stays Disconnected until the server confirms.
            Connection.On<string>("startedAsHost", (string Id) =>
            {
                BroadcastMessageIndex = 0;
                UserId = Id;
                ConnectionStatus = ConnectionTypes.Host;

                StatusChanged?.Invoke(this, new StatusEventArgs() { Message = StatusEventArgs.Messages.ConnectedAsHost });
            });

            Connection.On("disconnect", Disconnect);

            try
            {
                await Connection.StartAsync();
                // A false result is turned into an exception so that every failure path goes
                // through the same catch, which resets the state and raises ErrorConnectingHost.
                if (!await StartAsHost(ConnectionNumber))
                    throw new InvalidOperationException("startAsHost failed.");
            }
            catch (Exception ex)
            {
                UserId = null;
                ConnectionStatus = ConnectionTypes.Disconnected;

                StatusChanged?.Invoke(this, new StatusEventArgs() { Message = StatusEventArgs.Messages.ErrorConnectingHost });
            }
        }

        public async Task ConnectAsClient(string HostId)
        {
            Connection = new HubConnectionBuilder()
                .WithUrl(ServerURI)
                .Build();

            Connection.Closed += Connection_Closed;

            Connection.On<string, string, ulong, string>("messageRelayed", Message_Relayed);

            // A fresh MessageStorage and reader thread are created on each confirmation, and the
            // index is reset to match the new session.
            Connection.On<string>("startedAsClient", async (string Id) =>
            {
                BroadcastMessageIndex = 0;
                _MessageStorage = new MessageStorage();
                _MessageStorage.MessageRead += _MessageStorage_MessageRead;
                _MessageStorage.StartRead();

                UserId = Id;
                ConnectionStatus = ConnectionTypes.Client;

                StatusChanged?.Invoke(this, new StatusEventArgs() { Message = StatusEventArgs.Messages.ConnectedAsClient });

                // The string "Client connected." maps to the ClientConnected status, so the host
                // reports it through StatusChanged rather than MessageReceived.
                await RelayMessageToHost("Client connected.");
            });

            Connection.On("disconnect", Disconnect);

            // Only HttpRequestException is caught here, so a failure of any other type from
            // StartAsync reaches the caller with the state unchanged.
            try
            {
                await Connection.StartAsync();
                if (!await StartAsClient(HostId))
                    throw new HttpRequestException("startAsClient failed.");
            }
            catch (HttpRequestException hex)
            {
                UserId = null;
                ConnectionStatus = ConnectionTypes.Disconnected;

                StatusChanged?.Invoke(this, new StatusEventArgs() { Message = StatusEventArgs.Messages.ErrorConnectingClient });
            }
        }

        public async Task ForceUpdateStatus()
        {
            await BroadcastMessage("Update Status.");
        }

        /// <summary>
        /// The previous status is captured before it is reset, so that the matching "Close Host."
        /// or "Close Client." string can go through HandleMessage. GetStatus recognises that
        /// string, which raises CloseHost or CloseClient through StatusChanged. The reader thread
        /// is stopped only when a MessageStorage exists, which happens only after a client session
        /// was confirmed.
        /// </summary>
        private Task Connection_Closed(Exception error)
        {
            return Task.Run(() =>
            {
                ConnectionTypes _MyLastStatus = ConnectionStatus;

                UserId = null;
                ConnectionStatus = ConnectionTypes.Disconnected;

                switch (_MyLastStatus)
                {
                    case ConnectionTypes.Host:
                        HandleMessage(null, 0, "Close Host.");
                        break;

                    case ConnectionTypes.Client:
                        HandleMessage(null, 0, "Close Client.");
                        break;

                    default: break;
                }

                if (_MessageStorage != null)
                {
                    _MessageStorage.StopRead();
                    _MessageStorage.MessageRead -= _MessageStorage_MessageRead;

                    BroadcastMessageIndex = 0;
                }
            });
        }

        /// <summary>
        /// The Id argument is ignored; routing depends only on the message text and on
        /// ConnectionStatus.
        /// </summary>
        private void Message_Relayed(string Id, string MessageSource, ulong Index, string message)
        {
            HandleMessage(MessageSource, Index, message);
        }

        /// <summary>
        /// A client sends its farewell while the connection is still open, and only then stops the
        /// connection. Stopping triggers Connection_Closed, which does the local cleanup.
        /// </summary>
        public async void Disconnect()
        {
            switch (ConnectionStatus)
            {
                case ConnectionTypes.Client:
                    await RelayMessageToHost("Client disconnected.");
                    break;

                default: break;
            }

            await Connection.StopAsync();
        }

        #endregion Connect/Disconnect

        #region Communication

        public async Task BroadcastMessage(string message)
        {
            if (Connection != null)
            {
                // When the connection has dropped, it is restarted and registered again as a host
                // with no ConnectionNumber, whatever role it held before.
                if (Connection.State == HubConnectionState.Disconnected)
                {
                    await Connection.StartAsync();
                    await StartAsHost();
                }

                // Status strings do not use up an index and are sent as 0, so the client's
                // ordering sequence has no gaps for them.
                bool _IsStatus = GetStatus(message) != null;
                if (!_IsStatus) BroadcastMessageIndex++;

                Thread.Sleep(1);
                await Connection.InvokeCoreAsync("broadcastMessage", new object[] { UserId, _IsStatus ? 0 : BroadcastMessageIndex, message });
            }
        }

        public async Task RelayMessageToHost(string message)
        {
            if (Connection != null)
            {
                Thread.Sleep(1);
                await Connection.InvokeCoreAsync("relayMessageToHost", new object[] { UserId, message });
            }
        }

        /// <summary>
        /// A null ClientId falls back to a broadcast. Both branches draw from the same
        /// BroadcastMessageIndex, so direct and broadcast messages share one numbering.
        /// </summary>
        public async Task SendMessageToClient(string ClientId, string message)
        {
            if (Connection != null)
            {
                bool _IsStatus = GetStatus(message) != null;
                if (!_IsStatus) BroadcastMessageIndex++;

                Thread.Sleep(1);
                if (ClientId != null)
                {
                    await Connection.InvokeCoreAsync("sendMessageToClient", new object[] { UserId, ClientId, _IsStatus ? 0 : BroadcastMessageIndex, message });
                }
                else
                {

                    await Connection.InvokeCoreAsync("broadcastMessage", new object[] { UserId, _IsStatus ? 0 : BroadcastMessageIndex, message });
                }
            }
        }

        #endregion Communication

        /// <summary>
        /// Any exception from the invocation is swallowed and reported as false. ConnectAsHost
        /// turns that false into an exception, but BroadcastMessage ignores the result.
        /// </summary>
        private async Task<bool> StartAsHost(string ConnectionNumber = null)
        {
            bool _ReturnValue = false;

            try
            {
                await Connection.InvokeCoreAsync("startAsHost", new object[] { ConnectionNumber });
                _ReturnValue = true;
            }
            catch (Exception ex)
            {
            }

            return _ReturnValue;
        }

        private async Task<bool> StartAsClient(string serverId)
        {
            bool _ReturnValue = false;

            try
            {
                await Connection.InvokeCoreAsync("startAsClient", new object[] { serverId });
                _ReturnValue = true;
            }
            catch (Exception ex)
            {
            }

            return _ReturnValue;
        }

        private void _MessageStorage_MessageRead(object sender, MessageStorage.MessageEventArgs e)
        {
            MessageReceived?.Invoke(this, new RemoteEventArgs() { Type = RemoteEventArgs.MessageType.Message, MessageSource = e.MessageSource, Message = e.Message });
        }

        /// <summary>
        /// Matching is exact and case-sensitive against the seven strings below. Any other text
        /// counts as an ordinary message.
        /// </summary>
        private StatusEventArgs.Messages? GetStatus(string message)
        {
            StatusEventArgs.Messages? _ReturnValue = null;

            Dictionary<string, StatusEventArgs.Messages> _DicStatus = new Dictionary<string, StatusEventArgs.Messages>()
            {
                { "Host disconnected.", StatusEventArgs.Messages.HostDisconnected },
                { "Client disconnected.", StatusEventArgs.Messages.ClientDisconnected },
                { "Client connected.", StatusEventArgs.Messages.ClientConnected },
                { "Close Host.", StatusEventArgs.Messages.CloseHost },
                { "Close Client.", StatusEventArgs.Messages.CloseClient  },
                { "Update Status.", StatusEventArgs.Messages.UpdateStatus  },
                { "Host Unavailable.", StatusEventArgs.Messages.HostUnavailable  },
            };

            if (_DicStatus.ContainsKey(message))
                _ReturnValue = _DicStatus[message];

            return _ReturnValue;
        }

        /// <summary>
        /// Status strings raise StatusChanged in any connection state. Ordinary messages go
        /// straight to MessageReceived for a host, into the ordering queue for a client, and are
        /// dropped when disconnected.
        /// </summary>
        private void HandleMessage(string MessageSource, ulong Index, string message)
        {
            StatusEventArgs.Messages? _MyStatus = GetStatus(message);
            if (_MyStatus != null)
            {
                StatusChanged?.Invoke(this, new StatusEventArgs() { Message = _MyStatus.Value });
            }
            else
            {
                switch (ConnectionStatus)
                {
                    case ConnectionTypes.Host:
                        MessageReceived?.Invoke(this, new RemoteEventArgs() { Type = RemoteEventArgs.MessageType.Message, MessageSource = MessageSource, Message = message });
                        break;

                    case ConnectionTypes.Client:
                        _MessageStorage.Write(MessageSource, Index, message);
                        break;
                    default: break;
                }
            }
        }

        public class RemoteEventArgs : EventArgs
        {
            public enum MessageType
            {
                Message,
                Action
            }

            public MessageType Type { get; set; }

            public string MessageSource { get; set; }

            public string Message { get; set; }
        }

        public class StatusEventArgs : EventArgs
        {
            public enum Messages
            {
                ConnectedAsHost, ConnectedAsClient,
                ClientConnected, ClientDisconnected, HostDisconnected,
                ErrorConnectingHost, ErrorConnectingClient,
                CloseHost, CloseClient, UpdateStatus,
                HostUnavailable,
            }

            public Messages Message { get; set; }
        }

        /// <summary>
        /// Reorders a client's incoming messages by Index. Write adds messages from the hub
        /// callback, and a dedicated thread polls every 2 ms and raises MessageRead for the next
        /// message in sequence.
        /// </summary>
        private class MessageStorage
        {
            public List<MessageEventArgs> _list;

            /// <summary>
            /// Holds the index expected next. Zero means unset, and the first Write seeds it with
            /// the index it receives.
            /// </summary>
            private ulong _Last;

            private object _sync;

            private bool _StopFlag;

            public event EventHandler<MessageEventArgs> MessageRead;

            public MessageStorage()
            {
                _list = new List<MessageEventArgs>();
                _sync = new object();
                _Last = 0;
            }

            public void StartRead()
            {
                _StopFlag = false;

                Thread _ReadThread = new Thread(StartReading);
                _ReadThread.Start();
            }

            public void StopRead()
            {
                _StopFlag = true;
            }

            /// <summary>
            /// Each pass takes the message with the lowest index. If that index equals _Last, the
            /// message is delivered and _Last advances. Otherwise the pass counts as a wait. After
            /// more than 1000 consecutive waits (about 2 seconds or more at a 2 ms sleep), _Last
            /// jumps to the lowest queued index, which skips the gap. For example, with _Last = 5
            /// and queued indexes 5 and 7, message 5 is delivered and 6 becomes expected. If 6
            /// never arrives, message 7 goes out after the wait limit.
            /// </summary>
            private void StartReading()
            {
                int _WaitCount = 0;

                while (!_StopFlag)
                {
                    if (_list.Count > 0)
                    {
                        MessageEventArgs _Next = null;

                        lock (_sync)
                        {
                            _Next = _list.First(_F => _F.Index == _list.Min(_M => _M.Index));
                        }

                        if (_WaitCount > 1000)
                            _Last = _Next.Index;

                        if (_Next.Index == _Last)
                        {
                            lock (_sync)
                            {
                                // The handler runs inside the lock, so any Write call blocks until
                                // MessageRead handlers return.
                                MessageRead?.Invoke(this, _Next);
                                _list.Remove(_Next);
                                _Last++;
                                _WaitCount = 0;
                            }
                        }
                        else
                        {
                            _WaitCount++;
                        }
                    }
                    else
                    {
                        // An empty queue resets the wait count, so the skip timer starts only
                        // while a message is actually waiting on a gap.
                        _WaitCount = 0;
                    }

                    Thread.Sleep(2);
                }
            }

            public void Write(string MessageSource, ulong Index, string Message)
            {
                lock (_sync)
                {
                    // Only the first message seeds the expected index, so a session that starts at
                    // 3 does not stall waiting for 1 or 2.
                    if (_Last == 0)
                        _Last = Index;

                    _list.Add(new MessageEventArgs() { MessageSource = MessageSource, Index = Index, Message = Message });
                }
            }

            public class MessageEventArgs : EventArgs
            {
                public string MessageSource { get; set; }

                public ulong Index { get; set; }

                public string Message { get; set; }
            }
        }

        /// <summary>
        /// StopAsync is started but not awaited, and it is called only when the state is Connected,
        /// so a connection that is still starting or reconnecting is left as it is.
        /// </summary>
        public void Dispose()
        {
            if (Connection != null)
            {
                if (Connection.State == HubConnectionState.Connected)
                {
                    Connection.StopAsync();
                }
            }
        }
    }
}
