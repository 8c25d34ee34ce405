// Stand-in for a parking panel connection: a panel is anything listening on Ip:Port; a text it is
// to show is written to it as one line.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PanelDeviceConnection
{
    public delegate void ConnectEventHandler(object sender);
    public delegate void DisconnectEventHandler(object sender, IPEndPoint endPoint);
    public delegate void ErrorEventHandler(object sender, Exception ex);

    public class PanelConnection
    {
        private readonly string _ip;
        private readonly int _port;
        private TcpClient _client;

        public event ConnectEventHandler OnConnect;
        public event DisconnectEventHandler OnDisconnect;
        public event ErrorEventHandler OnError;

        public PanelConnection(string ip, int port)
        {
            _ip = ip;
            _port = port;
        }

        public void Connect()
        {
            new Thread(() =>
            {
                try
                {
                    _client = new TcpClient(_ip, _port);
                    if (OnConnect != null)
                        OnConnect(this);
                    _client.GetStream().Read(new byte[1], 0, 1);
                    if (OnDisconnect != null)
                        OnDisconnect(this, new IPEndPoint(IPAddress.Parse(_ip), _port));
                }
                catch (Exception ex)
                {
                    if (OnError != null)
                        OnError(this, ex);
                }
            }) { IsBackground = true }.Start();
        }

        public void ShowText(string text)
        {
            try
            {
                byte[] line = Encoding.UTF8.GetBytes(text + "\n");
                _client.GetStream().Write(line, 0, line.Length);
            }
            catch (Exception ex)
            {
                if (OnError != null)
                    OnError(this, ex);
            }
        }
    }
}
