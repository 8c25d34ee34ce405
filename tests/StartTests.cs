/*
 * Tests of how the program's form starts up and serves its TCP clients. Each test rebuilds the
 * database, seeds device rows and opens a ManagerHost, which builds the form on the shared UI
 * thread. The test then plays both sides against the form: Terminal listens where the form should
 * dial a device, and LinePeer speaks to the form's TCP server one line at a time. A request line
 * is answered with OK or ERR followed by the request itself. Tests run one at a time, so the rows
 * one test seeds are gone when the next starts.
 */
using System.Text;
using System.Threading;
using AccessTrackControlManager;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this reset runs before each one.
        /// </summary>
        public StartTests()
        {
            TestDatabase.Reset();
        }

        [Fact]
        public void StartConnectsEnabledTerminalsOnly()
        {
            using (Terminal enabled = new Terminal())
            using (Terminal disabled = new Terminal())
            {
                TestDatabase.AddDevice("1", enabled.Port);
                TestDatabase.AddDevice("2", disabled.Port, enable: false);
                // Device 3 is enabled but points at a port nobody listens on, so its connection
                // fails; the count of three below shows that every row is loaded, whether it is
                // enabled, disabled or unreachable.
                TestDatabase.AddDevice("3", ManagerHost.FreePort());

                using (ManagerHost host = new ManagerHost())
                {
                    Assert.True(enabled.Accept());
                    // The shorter wait keeps the test quick, since no connection to the disabled
                    // terminal is expected at all.
                    Assert.False(disabled.Accept(500));
                    Assert.Equal(3, host.DeviceManager.DeviceList.Count);
                }
            }
        }

        [Fact]
        public void BroadcastReachesClientsThatRemain()
        {
            using (ManagerHost host = new ManagerHost())
            using (LinePeer gone = LinePeer.ConnectTo(host.TcpPort))
            using (LinePeer client = LinePeer.ConnectTo(host.TcpPort))
            {
                // A first exchange with both clients proves the server has accepted each of them
                // before one is dropped; an unrecognised request such as Hello is answered with
                // ERR.
                gone.Send("Hello");
                client.Send("Hello");
                Assert.Equal("ERR Hello", gone.ReadLine());
                Assert.Equal("ERR Hello", client.ReadLine());
                // Closing the first client means the broadcasts below go to one closed and one
                // live connection.
                gone.Dispose();
                // The private _tcpManager field is reached by reflection and called on the form's
                // thread; the payload carries its own newline so the client reads it back as a
                // whole line.
                host.Run(form => host.Field<TCP_MessagesManager>(form, "_tcpManager").BroadCastMessage(Encoding.UTF8.GetBytes("first\n")));
                host.Run(form => host.Field<TCP_MessagesManager>(form, "_tcpManager").BroadCastMessage(Encoding.UTF8.GetBytes("second\n")));

                // Both lines arriving in order shows that the closed client did not stop either
                // broadcast from reaching the remaining one.
                Assert.Equal("first", client.ReadLine());
                Assert.Equal("second", client.ReadLine());
            }
        }

        [Fact]
        public void StoppingTheTcpServerAtOnceLeavesTheProgramRunning()
        {
            // All 100 servers use the same port and each is stopped straight after it is built,
            // with no client ever connecting.
            int port = ManagerHost.FreePort();
            for (int i = 0; i < 100; i++)
                new TCP_MessagesManager(port, null).StopTCPServer();
            // There is no assertion; the half-second sleep keeps the test process running after
            // the last stop, so the test passes only if no call throws and the process is still
            // alive.
            Thread.Sleep(500);
        }

        [Fact]
        public void RequestLineRunsFormOperation()
        {
            using (Terminal terminal = new Terminal())
            {
                TestDatabase.AddDevice("1", terminal.Port);
                using (ManagerHost host = new ManagerHost())
                using (LinePeer client = LinePeer.ConnectTo(host.TcpPort))
                {
                    // The terminal has to be connected first so that ReconnectDevices can be seen
                    // closing that connection and opening another.
                    Assert.True(terminal.Accept());
                    client.Send("ReconnectDevices");
                    Assert.Equal("OK ReconnectDevices", client.ReadLine());
                    // IsClosed reads to end of stream, so it confirms the old terminal connection
                    // was dropped; the next Accept receives the new one.
                    Assert.True(terminal.Connection.IsClosed());
                    Assert.True(terminal.Accept());

                    // Close is refused with ERR, so a request line only reaches the form
                    // operations the server accepts by name.
                    client.Send("Close");
                    Assert.Equal("ERR Close", client.ReadLine());
                }
            }
        }

        [Fact]
        public void ReleaseAllDevicesClosesTerminalConnections()
        {
            using (Terminal terminal = new Terminal())
            {
                TestDatabase.AddDevice("1", terminal.Port);
                using (ManagerHost host = new ManagerHost())
                using (LinePeer client = LinePeer.ConnectTo(host.TcpPort))
                {
                    Assert.True(terminal.Accept());
                    client.Send("ReleaseAllDevices");
                    Assert.Equal("OK ReleaseAllDevices", client.ReadLine());
                    // The OK reply comes back and the terminal connection is found closed
                    // afterwards.
                    Assert.True(terminal.Connection.IsClosed());

                    // The device manager ReconnectDevices builds is the one ReleaseAllDevices releases.
                    client.Send("ReconnectDevices");
                    Assert.Equal("OK ReconnectDevices", client.ReadLine());
                    Assert.True(terminal.Accept());
                    client.Send("ReleaseAllDevices");
                    Assert.Equal("OK ReleaseAllDevices", client.ReadLine());
                    Assert.True(terminal.Connection.IsClosed());
                }
            }
        }

        [Fact]
        public void MovementsReachClientsAfterReconnectTCPServer()
        {
            using (Terminal terminal = new Terminal())
            {
                TestDatabase.AddDevice("1", terminal.Port);
                using (ManagerHost host = new ManagerHost())
                {
                    Assert.True(terminal.Accept());
                    using (LinePeer client = LinePeer.ConnectTo(host.TcpPort))
                    {
                        // ReconnectTCPServer is answered OK, and after that the server closes this
                        // client's connection.
                        client.Send("ReconnectTCPServer");
                        Assert.Equal("OK ReconnectTCPServer", client.ReadLine());
                        Assert.True(client.IsClosed());
                    }

                    // ConnectTo retries for up to about two seconds, which covers the time the
                    // restarted server takes to listen again.
                    using (LinePeer client = LinePeer.ConnectTo(host.TcpPort))
                    {
                        // An unknown request first proves that the new server has accepted this
                        // client before the card is read.
                        client.Send("Unknown");
                        Assert.Equal("ERR Unknown", client.ReadLine());
                        terminal.Connection.Send("card 1");
                        // A card line from the terminal should reach TCP clients as a line
                        // starting with OnlineMoviments_SC|; any other lines before it are
                        // skipped.
                        Assert.NotNull(client.ReadLineStartingWith("OnlineMoviments_SC|"));
                    }
                }
            }
        }
    }
}
