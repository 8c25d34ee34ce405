/*
 * Tests of the form's scheduled work and of the device manager's calls, run against terminals
 * played by loopback listeners. A test queues commands as CommandsDevices rows and runs
 * CheckCommands, CheckGrant, CheckDevices and the other operations on the form's thread through
 * ManagerHost.Run. It then reads the outcome back from the rows, from the terminal's socket and
 * from the config and system info the device reports. Terminals speak a line protocol, so a test
 * plays a card, finger or verification by sending a line, and checks what the program writes back,
 * such as a relay or restart line. Every test starts from a freshly rebuilt database.
 */
using System;
using System.Configuration;
using System.Data;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using AccessLogic;
using AccessLogic.AccessCore;
using DeviceConnections;
using Xunit;

namespace Tests
{
    public class TerminalTests
    {
        /// <summary>
        /// Error texts the program is expected to store in a closed command row; they are compared
        /// verbatim.
        /// </summary>
        private const string NotFound = "O terminal não foi encontrado na listagem";
        private const string NotConnected = "O terminal não se encontra conectado";
        private const string NotInbio = "O terminal não é do tipo inbio/c3";
        /// <summary>
        /// Incremented for each inserted command, so rows get distinct createdAt values that
        /// increase in insertion order. ShortMulticardPayloadLeavesBatchOpen relies on that order
        /// when a batch stops part-way.
        /// </summary>
        private int _commands;

        public TerminalTests()
        {
            TestDatabase.Reset();
        }

        /// <summary>
        /// Queues one command row. For example, the third call in a test stamps createdAt at now
        /// plus two seconds. A grant is queued with a null type and ack set to true.
        /// </summary>
        private void AddCommand(string id, string idDevice, string type, string payload, bool ack = false)
        {
            DataBase.Execute("INSERT INTO CommandsDevices (idCommandsDevices, idDevices, idCommandsDevicesType, command, ack, createdAt) VALUES (@id, @device, @type, @command, @ack, @at)",
                             "@id", id, "@device", idDevice, "@type", type, "@command", payload, "@ack", ack, "@at", DateTime.Now.AddSeconds(_commands++));
        }

        private static DataRow Command(string id)
        {
            // Rows[0] throws when no row has this id.
            return DataBase.Query("SELECT * FROM CommandsDevices WHERE idCommandsDevices = @id", "@id", id).Rows[0];
        }

        /// <summary>
        /// A closed command has closedAt set along with the success flag and the error text. The id
        /// is the assertion message, so a failure names the row.
        /// </summary>
        private static void AssertClosed(string id, int success, string error)
        {
            DataRow row = Command(id);
            Assert.False(row["closedAt"] is DBNull, id);
            Assert.Equal(success, Convert.ToInt32(row["success"]));
            Assert.Equal(error, row["error"].ToString());
        }

        /// <summary>
        /// Polls up to 50 times at 100 ms, about five seconds, then checks once more, so a
        /// condition that never holds fails the test instead of passing silently.
        /// </summary>
        private static void WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 50 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        /// <summary>
        /// The line is sent from a pool thread after 300 ms, so it arrives while the form's thread
        /// is already blocked in a call that waits for it, such as an enrolment or a card read.
        /// </summary>
        private static void SendLater(Terminal terminal, string line)
        {
            Task.Run(() => { Thread.Sleep(300); terminal.Connection.Send(line); });
        }

        private static DeviceConnection Device(ManagerHost host, string idDevice)
        {
            // DeviceList is keyed by device id; the cast expects the entry for that id to be a
            // DeviceConnection.
            return (DeviceConnection)host.DeviceManager.DeviceList[idDevice];
        }

        [Fact]
        public void CheckCommandsCarriesOutRequestsAndClosesEveryRow()
        {
            using (Terminal terminal = new Terminal())
            {
                // The INBIO4 type lets the multicard deletion apply. Employee e5 linked to device
                // 1 gives the user deletion a DevicesEmployees row to remove.
                TestDatabase.AddDevice("1", terminal.Port, devicesType: "INBIO4", timeTrackDevicesType: "INBIO4");
                DataBase.Execute("INSERT INTO Employees (idEmployees, number, name) VALUES ('e5', 5, 'Ana')");
                DataBase.Execute("INSERT INTO DevicesEmployees (idDevices, idEmployees) VALUES ('1', 'e5')");
                using (ManagerHost host = new ManagerHost())
                {
                    Assert.True(terminal.Accept());
                    DeviceConnection dc = Device(host, "1");
                    // Two users, an event and a logged verification of user 5 are put on the
                    // terminal first, so each deletion below has something to remove.
                    dc.SetUserInfo(7, "Admin", "", 1, true, "", true, "", "", "");
                    dc.SetUserInfo(5, "Ana", "", 0, true, "", true, "", "", "");
                    Assert.True(host.DeviceManager.AddInbioDeviceEvents("1", "ev1"));
                    terminal.Connection.Send("verify 5");
                    // The verification is recorded asynchronously, so the test waits until system
                    // info counts one log.
                    WaitUntil(() => dc.ReadSystemInfo().Contains("logs=1"));

                    AddCommand("admins", "1", Parameters.oidCommandsDeleteAdministrators, "");
                    AddCommand("movements", "1", Parameters.oidCommandsDeleteMovements, "");
                    AddCommand("events", "1", Parameters.oidCommandsDeleteEvents, "");
                    AddCommand("multicard", "1", Parameters.oidCommandsDeleteMulticard, "1|5|0|0|1|0|123");
                    AddCommand("user", "1", Parameters.oidCommandsDeleteUsers, "5");
                    // User 99 is not on the terminal, so this row is expected to close with
                    // success 0 and an error naming 99.
                    AddCommand("absent", "1", Parameters.oidCommandsDeleteUsers, "99");
                    // Device 9 has no row, so this command closes with the not-found text.
                    AddCommand("unknown", "9", Parameters.oidCommandsDeleteAdministrators, "");
                    host.Run(form => form.CheckCommands());

                    foreach (string id in new[] { "admins", "movements", "events", "multicard", "user" })
                        AssertClosed(id, 1, "");
                    AssertClosed("absent", 0, "Erro ao eliminar funcionário 99");
                    AssertClosed("unknown", 0, NotFound);
                    // After one pass, users and logs are at zero and the events list is empty. The
                    // employee link is gone from the database as well.
                    Assert.Contains("users=0;", dc.ReadSystemInfo());
                    Assert.Contains("logs=0;", dc.ReadSystemInfo());
                    Assert.EndsWith(";events=;multicards=1/1/5/123/0/0/0", dc.ReadConfig());
                    Assert.Equal(0L, DataBase.Scalar("SELECT COUNT(*) FROM DevicesEmployees"));
                    // A second pass leaves the multicard list unchanged, showing that rows already
                    // closed are not carried out again.
                    host.Run(form => form.CheckCommands());
                    Assert.EndsWith(";multicards=1/1/5/123/0/0/0", dc.ReadConfig());
                }
            }
        }

        [Fact]
        public void CheckCommandsEnrollsDisconnectsAndConnects()
        {
            using (Terminal terminal = new Terminal())
            {
                TestDatabase.AddDevice("1", terminal.Port);
                using (ManagerHost host = new ManagerHost())
                {
                    Assert.True(terminal.Accept());
                    // The first connection is kept so its closing can still be checked after
                    // Accept replaces Connection.
                    LinePeer first = terminal.Connection;
                    AddCommand("enroll", "1", Parameters.oidCommandsEnrollUsers, "5");
                    AddCommand("disconnect", "1", Parameters.oidCommandsDisconnect, "");
                    AddCommand("connect", "1", Parameters.oidCommandsConnect, "");
                    // The enrolment waits for a finger line, so the line is sent from another
                    // thread while CheckCommands blocks the form's thread.
                    SendLater(terminal, "finger 0a0b");
                    host.Run(form => form.CheckCommands());

                    foreach (string id in new[] { "enroll", "disconnect", "connect" })
                        AssertClosed(id, 1, "");
                    // The disconnect closed the original socket, and the connect row made the
                    // program dial again, which Accept receives.
                    Assert.True(first.IsClosed());
                    Assert.True(terminal.Accept());
                    Assert.True(Device(host, "1").Connected);
                }
            }
        }

        /// <summary>
        /// Device 1 is an F18 device whose listener exists, 2 is INBIO8 at an unused port, 3 is
        /// disabled and 9 has no row. Connect requests close with success 1 even when they fail;
        /// the other commands close with 0. Device 1 gets the not-inbio text for the multicard
        /// deletion.
        /// </summary>
        [Theory]
        [InlineData("9", Parameters.oidCommandsConnect, "", 1, NotFound)]
        [InlineData("3", Parameters.oidCommandsConnect, "", 1, "O terminal não se encontra ativo")]
        [InlineData("2", Parameters.oidCommandsConnect, "", 1, "Não foi possível conectar ao terminal")]
        [InlineData("9", Parameters.oidCommandsDeleteMovements, "", 0, NotFound)]
        [InlineData("2", Parameters.oidCommandsDeleteMovements, "", 0, NotConnected)]
        [InlineData("9", Parameters.oidCommandsDeleteMulticard, "1|5|0|0|1|0|123", 0, NotFound)]
        [InlineData("2", Parameters.oidCommandsDeleteMulticard, "1|5|0|0|1|0|123", 0, NotConnected)]
        [InlineData("1", Parameters.oidCommandsDeleteMulticard, "1|5|0|0|1|0|123", 0, NotInbio)]
        public void CommandOnUnusableDeviceClosesWithReason(string idDevice, string type, string payload, int success, string error)
        {
            using (Terminal terminal = new Terminal())
            {
                // Accept is never called in this test, but the listener already exists, so the
                // program's connection to device 1 can still complete at the socket level.
                TestDatabase.AddDevice("1", terminal.Port);
                TestDatabase.AddDevice("2", ManagerHost.FreePort(), devicesType: "INBIO8");
                TestDatabase.AddDevice("3", ManagerHost.FreePort(), enable: false);
                using (ManagerHost host = new ManagerHost())
                {
                    AddCommand("c", idDevice, type, payload);
                    host.Run(form => form.CheckCommands());
                    AssertClosed("c", success, error);
                }
            }
        }

        [Fact]
        public void ShortMulticardPayloadLeavesBatchOpen()
        {
            using (Terminal terminal = new Terminal())
            {
                TestDatabase.AddDevice("1", terminal.Port, devicesType: "INBIO4");
                using (ManagerHost host = new ManagerHost())
                {
                    // A multicard payload with only two fields leaves this row open, and the row
                    // queued after it is left open too.
                    AddCommand("short", "1", Parameters.oidCommandsDeleteMulticard, "1|5");
                    AddCommand("next", "1", Parameters.oidCommandsDeleteAdministrators, "");
                    host.Run(form => form.CheckCommands());

                    Assert.True(Command("short")["closedAt"] is DBNull);
                    Assert.True(Command("next")["closedAt"] is DBNull);
                }
            }
        }

        [Fact]
        public void CheckGrantOpensRelayAndClosesRow()
        {
            using (Terminal terminal = new Terminal())
            {
                TestDatabase.AddDevice("1", terminal.Port);
                using (ManagerHost host = new ManagerHost())
                {
                    Assert.True(terminal.Accept());
                    // The grant row has no command type and has ack set; its payload 2 is expected
                    // to become the relay 2 open line sent to the terminal.
                    AddCommand("grant", "1", null, "2", ack: true);
                    // An ordinary request on the same device is left open by CheckGrant.
                    AddCommand("request", "1", Parameters.oidCommandsDisconnect, "");
                    host.Run(form => form.CheckGrant());

                    Assert.Equal("relay 2 open", terminal.Connection.ReadLine());
                    AssertClosed("grant", 1, "");
                    Assert.True(Command("request")["closedAt"] is DBNull);
                }
            }
        }

        [Fact]
        public void CheckDevicesReconnectsDroppedTerminalAndRecordsState()
        {
            using (Terminal terminal = new Terminal())
            {
                TestDatabase.AddDevice("1", terminal.Port);
                TestDatabase.AddDevice("2", ManagerHost.FreePort());
                using (ManagerHost host = new ManagerHost())
                {
                    Assert.True(terminal.Accept());
                    // Closing the test side drops the link; the wait lets the program notice the
                    // drop before CheckDevices runs.
                    terminal.Connection.Dispose();
                    WaitUntil(() => !Device(host, "1").Connected);
                    host.Run(form => form.CheckDevices());

                    Assert.True(terminal.Accept());
                    // Rows are ordered by id, so row 0 is the reconnected terminal and row 1 is
                    // the device whose port nobody listens on.
                    DataTable devices = DataBase.Query("SELECT connected, lastCommunication FROM Devices ORDER BY idDevices");
                    Assert.True(Convert.ToBoolean(devices.Rows[0]["connected"]));
                    Assert.False(devices.Rows[0]["lastCommunication"] is DBNull);
                    Assert.False(Convert.ToBoolean(devices.Rows[1]["connected"]));
                }
            }
        }

        [Fact]
        public void RestartDevicesRestartsTerminalAndReconnects()
        {
            using (Terminal terminal = new Terminal())
            {
                TestDatabase.AddDevice("1", terminal.Port);
                using (ManagerHost host = new ManagerHost())
                {
                    Assert.True(terminal.Accept());
                    LinePeer first = terminal.Connection;
                    host.Run(form => form.RestartDevices());

                    // The restart line arrives on the old connection before that connection
                    // closes; the terminal then receives a new connection.
                    Assert.Equal("restart", first.ReadLine());
                    Assert.True(first.IsClosed());
                    Assert.True(terminal.Accept());
                }
            }
        }

        [Fact]
        public void DestroyAndBuildReloadsDevicesAndReconnects()
        {
            using (Terminal terminal = new Terminal())
            using (Terminal added = new Terminal())
            {
                TestDatabase.AddDevice("1", terminal.Port);
                using (ManagerHost host = new ManagerHost())
                {
                    Assert.True(terminal.Accept());
                    LinePeer first = terminal.Connection;
                    // Device 2 is added only after start-up, so the program can only dial it by
                    // reloading devices from the database.
                    TestDatabase.AddDevice("2", added.Port);
                    host.Run(form => form.destroyAndBuild());

                    Assert.True(first.IsClosed());
                    Assert.True(terminal.Accept());
                    Assert.True(added.Accept());
                    Assert.Equal(2, host.DeviceManager.DeviceList.Count);
                }
            }
        }

        [Fact]
        public void PanelShowsFreePlacesWhenItConnects()
        {
            using (Terminal panel = new Terminal())
            {
                // The panel's row is disabled, yet the program is expected to connect to it. The
                // line it receives is maxCapacity minus actualOcupation: 50 − 12 = 38.
                TestDatabase.AddDevice("P", panel.Port, enable: false);
                DataBase.Execute("INSERT INTO ParkingLots (idParkingLots, maxCapacity, actualOcupation) VALUES ('L', 50, 12)");
                DataBase.Execute("INSERT INTO ParkingLotsPanels (idParkingLots, idDevices) VALUES ('L', 'P')");
                using (ManagerHost host = new ManagerHost())
                {
                    Assert.True(panel.Accept());
                    Assert.Equal("38", panel.Connection.ReadLine());
                }
            }
        }

        [Fact]
        public void GetMovimentsOffLineDeviceImportsLogOnce()
        {
            using (Terminal terminal = new Terminal())
            {
                TestDatabase.AddDevice("1", terminal.Port);
                using (ManagerHost host = new ManagerHost())
                {
                    Assert.True(terminal.Accept());
                    terminal.Connection.Send("verify 1");
                    // Three verifications, one of them with extra fields, leave three logs on the
                    // terminal.
                    terminal.Connection.Send("verify 2 1 0 1");
                    terminal.Connection.Send("verify 3");
                    WaitUntil(() => Device(host, "1").ReadSystemInfo().Contains("logs=3"));

                    // Calling twice still returns three rows, and the table holds three, so a
                    // repeated import adds nothing. An unknown device gives an empty table.
                    Assert.Equal(3, host.DeviceManager.GetMovimentsOffLineDevice("1").Rows.Count);
                    Assert.Equal(3, host.DeviceManager.GetMovimentsOffLineDevice("1").Rows.Count);
                    Assert.Equal(3L, DataBase.Scalar("SELECT COUNT(*) FROM MovimentsFromDevice WHERE idDevices = '1'"));
                    Assert.Equal(0, host.DeviceManager.GetMovimentsOffLineDevice("9").Rows.Count);
                }
            }
        }

        [Fact]
        public void IsDeviceConnectedFollowsTerminalOrSupremaServer()
        {
            using (Terminal terminal = new Terminal())
            {
                TestDatabase.AddDevice("1", terminal.Port);
                TestDatabase.AddDevice("S", ManagerHost.FreePort());
                DataBase.Execute("UPDATE Devices SET supremaMode = 1 WHERE idDevices = 'S'");
                using (ManagerHost host = new ManagerHost())
                {
                    Assert.True(terminal.Accept());
                    Assert.True(host.DeviceManager.IsDeviceConnected("1"));
                    // An id with no device row is reported as connected.
                    Assert.True(host.DeviceManager.IsDeviceConnected("9"));
                    Assert.False(host.DeviceManager.IsDeviceConnected("S"));
                    // Device S is in supremaMode, so its state follows connections to the port in
                    // the supremaServerPort app setting; once this client connects there, S reads
                    // as connected.
                    using (new TcpClient("127.0.0.1", Convert.ToInt32(ConfigurationManager.AppSettings["supremaServerPort"])))
                        WaitUntil(() => host.DeviceManager.IsDeviceConnected("S"));

                    string message;
                    // DisconnectDevice returns true and the device then reads as disconnected; the
                    // message is not checked.
                    Assert.True(host.DeviceManager.DisconnectDevice("1", out message));
                    Assert.False(host.DeviceManager.IsDeviceConnected("1"));
                }
            }
        }

        [Fact]
        public void TerminalCallsReadAndWriteTheTerminal()
        {
            using (Terminal terminal = new Terminal())
            {
                TestDatabase.AddDevice("1", terminal.Port);
                using (ManagerHost host = new ManagerHost())
                {
                    Assert.True(terminal.Accept());
                    // ReadCard blocks until the terminal sends a card line, so the line is sent
                    // later from another thread; ReadCard returns the text after the word card.
                    SendLater(terminal, "card 123");
                    Assert.Equal("123", host.DeviceManager.ReadCard("1"));

                    host.DeviceManager.SetDeviceTime("1");
                    // Only the date part of the time line is checked, so the test does not depend
                    // on the current time of day.
                    Assert.StartsWith("time " + DateTime.Now.ToString("yyyy-MM-dd"), terminal.Connection.ReadLine());

                    // The eight semicolon-separated values map in order onto the config keys
                    // checked next, with true and false read back as True and False.
                    Assert.True(host.DeviceManager.SetSystemInfo("1", "true;false;true;1;2;Olá;9;30"));
                    Assert.StartsWith("configurations=True;audioFeedback=False;relayFeedback=True;proxIdKey=1;combinedKey=2;prompt=Olá;alertCode=9;autoEnrollTimeInSecs=30;",
                                      host.DeviceManager.ReadConfig("1"));
                    Assert.StartsWith("name=Terminal 1;users=0;", host.DeviceManager.ReadSystemInfo("1"));
                }
            }
        }

        [Fact]
        public void InbioCallsReachInbioTerminalsOnly()
        {
            using (Terminal inbio = new Terminal())
            using (Terminal other = new Terminal())
            {
                TestDatabase.AddDevice("1", inbio.Port, devicesType: "INBIO8");
                TestDatabase.AddDevice("2", other.Port);
                using (ManagerHost host = new ManagerHost())
                {
                    string result, message;
                    foreach (string id in new[] { "1", "2" })
                    {
                        bool isInbio = id == "1";
                        // Each Inbio call returns true for the INBIO8 device and false for the F18
                        // one.
                        Assert.Equal(isInbio, host.DeviceManager.ChangeInbioDeviceParameters(id, "Door1Drivertime=5"));
                        Assert.Equal(isInbio, host.DeviceManager.AddInbioDeviceEvents(id, "ev"));
                        Assert.Equal(isInbio, host.DeviceManager.AddInbioData(id, 1, "user", "Pin=5\nPin=6", "", "", out result));
                        // The second call passes Pin=6 as its fifth argument; the result is Pin=6
                        // for the inbio device and empty for the other.
                        Assert.Equal(isInbio, host.DeviceManager.AddInbioData(id, 2, "user", "", "Pin=6", "", out result));
                        Assert.Equal(isInbio ? "Pin=6" : "", result);
                        Assert.Equal(isInbio, host.DeviceManager.AddInbioMultiCard(id, "1", "5", "0", "0", "2", "0", "77", out message));
                        // Only the F18 device gets the not-inbio message; the inbio device gets an
                        // empty one.
                        Assert.Equal(isInbio ? "" : NotInbio, message);
                    }
                    // Device 1's config has the parameter, the event and the multicard. The
                    // multicard is stored as 1/2/5/77/0/0/0, a reordering of the arguments 1, 5,
                    // 0, 0, 2, 0 and 77.
                    Assert.Equal(";Door1Drivertime=5;events=ev;multicards=1/2/5/77/0/0/0", host.DeviceManager.ReadConfig("1"));
                }
            }
        }
    }
}
