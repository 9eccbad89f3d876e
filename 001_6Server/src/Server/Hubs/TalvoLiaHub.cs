/*
 * Relays text messages over SignalR between one host connection and the client connections that
 * joined it under a shared host number, which also names the SignalR group. A host calls
 * startAsHost to register an entry in the shared Program.CurrentServer.Connections dictionary, and
 * clients then call startAsClient with that number. The send methods route each message by looking
 * up that entry. The message and session methods and the disconnect handler each hold one static
 * semaphore until they return, so dictionary reads, changes and the sends they trigger run one
 * call at a time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;

namespace Server.Hubs {
    public class TalvoLiaHub : Hub {
        // SignalR runs the calls of different connections at the same time: the connection lists are used by one call at a time
        private static readonly SemaphoreSlim _ConnectionsLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Releases the semaphore on disposal, so a using declaration around the result of
        /// LockConnections holds the lock until the enclosing method ends, across all of its
        /// awaited sends.
        /// </summary>
        private sealed class ConnectionsLock : IDisposable {
            public void Dispose() => _ConnectionsLock.Release();
        }

        /// <summary>
        /// Waits asynchronously, without blocking a thread, until the single slot is free, then
        /// hands back the releaser. It must be disposed exactly once, since a second Release would
        /// exceed the maximum count of one and throw.
        /// </summary>
        private static async Task<IDisposable> LockConnections() {
            await _ConnectionsLock.WaitAsync();
            return new ConnectionsLock();
        }

        public TalvoLiaHub() : base() {

        }

        /// <summary>
        /// With Echo set, the whole group named by Id receives the message, caller included;
        /// otherwise the caller is left out. The console line is written whenever Verbose is set,
        /// even if Id is unknown.
        /// </summary>
        public async Task broadcastMessage(string Id, ulong MessageIndex, string message) {
            using var _Lock = await LockConnections();
            if (Program.CurrentServer.Connections.ContainsKey(Id)) {
                var callerId = Context.ConnectionId;
                if (Program.CurrentServer.Echo) {
                    await Clients.Group(Id).SendAsync("messageRelayed", Id, callerId, MessageIndex, message);
                } else {
                    await Clients.OthersInGroup(Id).SendAsync("messageRelayed", Id, callerId, MessageIndex, message);
                }
            }
            if (Program.CurrentServer.Verbose)
                Program.CurrentServer.WriteToConsole($"{DateTime.Now.ToString("yyyy/MM/dd-HH:mm")} {Id} {MessageIndex} {message}");
        }
        /// <summary>
        /// Delivers only to a ClientId recorded under host Id. The host's own connection id is kept
        /// in HostId, not CliendIds, so the host cannot be reached this way.
        /// </summary>
        public async Task sendMessageToClient(string Id, string ClientId, ulong MessageIndex, string message) {
            using var _Lock = await LockConnections();
            if (Program.CurrentServer.Connections.ContainsKey(Id) && Program.CurrentServer.Connections[Id].CliendIds.Contains(ClientId)) {
                var callerId = Context.ConnectionId;
                await Clients.Client(ClientId).SendAsync("messageRelayed", Id, callerId, MessageIndex, message);
            }
            if (Program.CurrentServer.Verbose)
                Program.CurrentServer.WriteToConsole($"{DateTime.Now.ToString("yyyy/MM/dd-HH:mm")} {Id} {ClientId} {MessageIndex} {message}");
        }
        /// <summary>
        /// Sends to the host of Id with message index 0. When the caller is that host, it gets its
        /// own message back only if Echo is set.
        /// </summary>
        public async Task relayMessageToHost(string Id, string message) {
            using var _Lock = await LockConnections();
            if (Program.CurrentServer.Connections.ContainsKey(Id)) {
                var callerId = Context.ConnectionId;
                if (Program.CurrentServer.Echo || Program.CurrentServer.Connections[Id].HostId != callerId)
                    await Clients.Client(Program.CurrentServer.Connections[Id].HostId).SendAsync("messageRelayed", Id, callerId, 0, message);
            }
            if (Program.CurrentServer.Verbose)
                Program.CurrentServer.WriteToConsole($"{DateTime.Now.ToString("yyyy/MM/dd-HH:mm")} {Id} N {message}");
        }

        public async Task startAsHost(string ConnectionNumber) {
            using var _Lock = await LockConnections();
            var Id = Context.ConnectionId;
            // An empty ConnectionNumber, or one already in the dictionary, is replaced by
            // GenerateId(). A host asking for a taken number therefore gets a different one, which
            // is reported back in startedAsHost.
            string _HostNumber = string.IsNullOrEmpty(ConnectionNumber) || Program.CurrentServer.Connections.ContainsKey(ConnectionNumber) ? Program.CurrentServer.GenerateId() : ConnectionNumber;
            if (Program.CurrentServer.Connections == null)
                Program.CurrentServer.Connections = new Dictionary<string, ConnectionInfo>();
            Program.CurrentServer.Connections.Add(_HostNumber, new ConnectionInfo { HostId = Id, CliendIds = new List<string>() } );

            // Joining the group named by the host number lets broadcastMessage reach the host
            // along with its clients.
            await Groups.AddToGroupAsync(Id, _HostNumber);
            await Clients.Client(Id).SendAsync("startedAsHost", _HostNumber);
            Program.CurrentServer.WriteToConsole($"{DateTime.Now.ToString("yyyy/MM/dd-HH:mm")} Host ON {Id} {_HostNumber}");

        }
        public async Task startAsClient(string HostNumber) {
            using var _Lock = await LockConnections();
            var Id = Context.ConnectionId;
            if (Program.CurrentServer.Connections == null)
                Program.CurrentServer.Connections = new Dictionary<string, ConnectionInfo>();
            if (Program.CurrentServer.Connections.ContainsKey(HostNumber)) {
                Program.CurrentServer.Connections[HostNumber].CliendIds.Add(Id);

                await Groups.AddToGroupAsync(Id, HostNumber);
                await Clients.Client(Id).SendAsync("startedAsClient", HostNumber);
                // This notice carries only the host number and the text, without the caller id and
                // index that relayed messages have.
                await Clients.Client(Program.CurrentServer.Connections[HostNumber].HostId).SendAsync("messageRelayed", HostNumber, "Client connected.");
                Program.CurrentServer.WriteToConsole($"{DateTime.Now.ToString("yyyy/MM/dd-HH:mm")} Client ON {Id} {HostNumber}");
            } else {
                // Unknown host numbers are not stored; the caller is told and sent a disconnect
                // request instead.
                await Clients.Client(Id).SendAsync("messageRelayed", HostNumber, "Host Unavailable.");
                await Clients.Client(Id).SendAsync("disconnect");
                Program.CurrentServer.WriteToConsole($"{DateTime.Now.ToString("yyyy/MM/dd-HH:mm")} Client ERROR {Id} {HostNumber}.");
            }
        }

        /// <summary>
        /// Only asks the host's client to disconnect. The entry stays in the dictionary until that
        /// connection actually closes and OnDisconnectedAsync removes it.
        /// </summary>
        public async Task killConnection(string HostNumber) {
            using var _Lock = await LockConnections();
            if (Program.CurrentServer.Connections != null && Program.CurrentServer.Connections.ContainsKey(HostNumber)) {
                await Clients.Client(Program.CurrentServer.Connections[HostNumber].HostId).SendAsync("disconnect");
            } else {
                Program.CurrentServer.WriteToConsole($"{DateTime.Now.ToString("yyyy/MM/dd-HH:mm")} Connection not found {HostNumber}");
            }
        }

        public override Task OnConnectedAsync() {
            return base.OnConnectedAsync();
        }

        public override async Task OnDisconnectedAsync(Exception error) {
            using var _Lock = await LockConnections();

            var _Id = Context.ConnectionId;
            bool isHost = false;
            string _HostNumber = null;

            // A host match ends the whole scan, while a client match ends only the scan of that
            // entry's client list. After a client match the outer loop goes on to later entries.
            foreach (var _Connection in Program.CurrentServer.Connections) {
                if (_Connection.Value.HostId == _Id) {
                    isHost = true;
                    _HostNumber = _Connection.Key;
                    break;
                }
                else {
                    foreach (var _Client in _Connection.Value.CliendIds) {
                        if (_Client == _Id) {
                            isHost = false;
                            _HostNumber = _Connection.Key;
                            break;
                        }
                    }
                }
            }

            if (_HostNumber != null) {
                if (isHost) {
                    // Each client is told and asked to disconnect before the entry is removed.
                    // When those clients later close, their own scans find nothing under this
                    // number.
                    foreach (var _ClientId in Program.CurrentServer.Connections[_HostNumber].CliendIds) {
                        await Clients.Client(_ClientId).SendAsync("messageRelayed", _HostNumber, "Host disconnected.");
                        await Clients.Client(_ClientId).SendAsync("disconnect");
                        Program.CurrentServer.WriteToConsole($"{DateTime.Now.ToString("yyyy/MM/dd-HH:mm")} Client OFF {_ClientId} {_HostNumber}");
                    }
                    Program.CurrentServer.WriteToConsole($"{DateTime.Now.ToString("yyyy/MM/dd-HH:mm")} Host OFF {_Id} {_HostNumber}");
                    Program.CurrentServer.Connections.Remove(_HostNumber);

                } else {
                    await Clients.Client(Program.CurrentServer.Connections[_HostNumber].HostId).SendAsync("messageRelayed", _HostNumber, "Client disconnected.");
                    Program.CurrentServer.WriteToConsole($"{DateTime.Now.ToString("yyyy/MM/dd-HH:mm")} Client OFF {_Id} {_HostNumber}");
                    // Only the leaving client's id is removed; the host and the other clients keep
                    // the entry.
                    Program.CurrentServer.Connections[_HostNumber].CliendIds.Remove(_Id);
                }
            }
            // The base handler runs while the lock is still held, because the using declaration
            // releases it only when this method returns.
            await base.OnDisconnectedAsync(error);
        }
    }
}
