// Stand-in for the Suprema server: Suprema terminals in server mode connect to the program. One
// shared listener records the addresses of the terminals connected to it.
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SupremaServer
{
    public class SupremaServerConnection
    {
        private readonly TcpListener _listener;
        private readonly Dictionary<TcpClient, string> _terminals = new Dictionary<TcpClient, string>();

        public SupremaServerConnection(int port)
        {
            _listener = new TcpListener(IPAddress.Any, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient terminal = _listener.AcceptTcpClient();
                    lock (_terminals)
                        _terminals[terminal] = ((IPEndPoint)terminal.Client.RemoteEndPoint).Address.ToString();
                }
            }
            catch (SocketException)
            {
            }
        }

        /// <summary>True while a terminal from that address is connected.</summary>
        public bool checkConnect(string ip)
        {
            lock (_terminals)
            {
                foreach (KeyValuePair<TcpClient, string> terminal in new List<KeyValuePair<TcpClient, string>>(_terminals))
                {
                    Socket socket = terminal.Key.Client;
                    if (socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0)
                        _terminals.Remove(terminal.Key);
                    else if (terminal.Value == ip)
                        return true;
                }
                return false;
            }
        }
    }
}
