/*
 * Runs a TCP server for client programs. A background thread accepts connections and starts one
 * reader thread per client, and all clients sit in a shared list guarded by its own lock. Each
 * line a client sends is checked against a fixed list of names and answered. A matching public
 * method of the form is then queued with BeginInvoke, so it runs on the form's thread.
 * BroadCastMessage writes to every listed client, a failed write or read drops that client, and
 * StopTCPServer ends the listener and closes all clients.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using log4net;

namespace AccessTrackControlManager
{
    /// <summary>
    /// The TCP server of the AccessTrack clients. Movements are broadcast to every connected client;
    /// a client may also send a line naming a public operation of the form, which then runs on the
    /// form's thread and is answered "OK name" ("ERR line" for anything else).
    /// </summary>
    public class TCP_MessagesManager
    {
        /// <summary>
        /// A name runs only when it is in this list and AccessControlManager has a public method of
        /// that name. The method is invoked with no arguments, so each one listed here has to take
        /// none.
        /// </summary>
        private static readonly string[] Operations =
        {
            "ReconnectTCPServer", "ReconnectDevices", "destroyAndBuild", "DeleteUsersFromDevices", "inBioSchedule",
            "SupremaSchedule", "ReleaseAllDevices", "SyncPOSUsers", "CleanDailyVisitorsTickets", "CheckAccessZoneCapacity",
            "RestartDevices", "CheckCommands", "CheckGrant", "CheckDevices"
        };

        private static readonly ILog Logger = LogManager.GetLogger("AccessTrack");

        private readonly AccessControlManager _owner;
        private readonly TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();

        public DeviceManager DeviceManager { get; set; }

        public TCP_MessagesManager(int tcpPort, AccessControlManager owner)
        {
            _owner = owner;
            _listener = new TcpListener(IPAddress.Any, tcpPort);
            // ReuseAddress is set before Start, so the port can be bound again soon after an
            // earlier listener closed.
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            Logger.Info("TCP server listening on port " + tcpPort);
            // The thread is a background thread, so it does not keep the process alive after the
            // form's message loop ends.
            new Thread(AcceptClients) { IsBackground = true }.Start();
        }

        private void AcceptClients()
        {
            try
            {
                while (true)
                {
                    // Blocks until a client connects. Once StopTCPServer stops the listener this
                    // call throws, and the loop ends through the catch below.
                    TcpClient client = _listener.AcceptTcpClient();
                    lock (_clients)
                        _clients.Add(client);
                    new Thread(() => ServeClient(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
            }
        }

        private void ServeClient(TcpClient client)
        {
            try
            {
                StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string name = line.Trim();
                    // The list check comes first, so reflection is only asked about listed names.
                    // The match is case-sensitive, so "checkcommands" is answered "ERR
                    // checkcommands".
                    MethodInfo operation = Array.IndexOf(Operations, name) >= 0 ? typeof(AccessControlManager).GetMethod(name) : null;
                    // The reply is sent before the operation runs, so OK means queued, not done. A
                    // failure inside the operation is only logged by RunOperation and never
                    // reaches the client.
                    Send(client, Encoding.UTF8.GetBytes((operation != null ? "OK " : "ERR ") + name + "\n"));
                    if (operation != null)
                        _owner.BeginInvoke((MethodInvoker)(() => RunOperation(operation)));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                Logger.Debug("TCP client ended: " + ex.Message);
            }
            // Reached when the client closes its side (ReadLine returns null) or after a read
            // error. It removes the client from the broadcast list.
            Drop(client);
        }

        private void RunOperation(MethodInfo operation)
        {
            try
            {
                Logger.Info("TCP request: " + operation.Name);
                operation.Invoke(_owner, null);
            }
            catch (Exception ex)
            {
                Logger.Error("TCP request " + operation.Name + " failed", ex);
            }
        }

        private void Send(TcpClient client, byte[] message)
        {
            try
            {
                // Locking on the client stops a reply from its reader thread and a broadcast from
                // another thread from interleaving bytes on the same stream.
                lock (client)
                    client.GetStream().Write(message, 0, message.Length);
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                Drop(client);
            }
        }

        private void Drop(TcpClient client)
        {
            lock (_clients)
                _clients.Remove(client);
            client.Close();
        }

        public void BroadCastMessage(byte[] message)
        {
            List<TcpClient> clients;
            // The list is copied under the lock so the writes happen outside it. A failing Send
            // calls Drop, which takes the same lock and removes from _clients without disturbing
            // this loop.
            lock (_clients)
                clients = new List<TcpClient>(_clients);
            foreach (TcpClient client in clients)
                Send(client, message);
        }

        public void StopTCPServer()
        {
            _listener.Stop();
            lock (_clients)
            {
                foreach (TcpClient client in _clients)
                    client.Close();
                _clients.Clear();
            }
            Logger.Info("TCP server stopped");
        }

        /// <summary>
        /// Disconnects every terminal, so other software can reach them until the next reconnect.
        /// </summary>
        public void ReleaseAllDevices()
        {
            // DeviceManager is only set through its property. It has to be assigned before this
            // runs, or the call throws NullReferenceException.
            DeviceManager.DisconnectAllDevices();
        }
    }
}
