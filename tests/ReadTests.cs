/*
 * Tests what follows a read reported by a fake terminal. The constructor seeds device 1 with an
 * entry door 1, an exit door 2, the zones "day" and "office", and employee 7 scheduled on "day".
 * Tests do any extra seeding before calling Start, which creates the host, expects it to connect
 * to the terminal and attaches a client. Read pairs a line the terminal sends with the
 * OnlineMoviments_SC line the client receives. Tests then check the terminal's reply lines in
 * order and the stored Moviments rows.
 */
using System;
using System.Data;
using System.Linq;
using AccessLogic;
using AccessLogic.AccessCore;
using AccessLogic.AccessDevices;
using AccessLogic.AccessEntities;
using Xunit;

namespace Tests
{
    /// <summary>Reads at a terminal: decision, relay, movement, broadcast, LCD.</summary>
    public class ReadTests : IDisposable
    {
        /// <summary>
        /// A fresh terminal per test, since xUnit creates the class for each test and calls Dispose
        /// after it.
        /// </summary>
        private readonly Terminal _terminal = new Terminal();
        private ManagerHost _host;
        private LinePeer _client;

        public ReadTests()
        {
            TestDatabase.Reset();
            TestDatabase.AddDevice("1", _terminal.Port);
            // Door 1 is an entry door and door 2 an exit door. The last field of a verify line
            // picks the door, so "verify 7 1 0 1" enters and "verify 7 1 0 2" exits.
            Sql("INSERT INTO Doors VALUES (1, '1', 1, 'Porta 1', @entry, 1, 2, NULL)", "@entry", Parameters.oidDoorMovimentTypeEntry);
            Sql("INSERT INTO Doors VALUES (2, '1', 2, 'Porta 2', @exit, 3, 0, NULL)", "@exit", Parameters.oidDoorMovimentTypeExit);
            Sql("INSERT INTO TimeZones VALUES ('day', 1, '00:00', '23:59'), ('office', 2, '09:00', '18:00')");
            AddEmployee(7, "Ana", "day");
        }

        private static void Sql(string sql, params object[] parameters)
        {
            DataBase.Execute(sql, parameters);
        }

        private static void AddEmployee(int number, string name, string idTimeZones)
        {
            Sql("INSERT INTO Employees (idEmployees, number, name) VALUES (@id, @number, @name)", "@id", "e" + number, "@number", number, "@name", name);
            // The schedule id reuses the employee id and runs from yesterday to tomorrow.
            Sql("INSERT INTO Schedules (idSchedules, idEmployees, idDevices, idTimeZones, startDate, endDate) VALUES (@id, @id, '1', @tz, @from, @to)",
                "@id", "e" + number, "@tz", idTimeZones, "@from", DateTime.Today.AddDays(-1), "@to", DateTime.Today.AddDays(1));
        }

        private void Start()
        {
            _host = new ManagerHost();
            Assert.True(_terminal.Accept());
            _client = LinePeer.ConnectTo(_host.TcpPort);
            // The reply "ERR Hello" shows that the client connection is being served before any
            // read is sent.
            _client.Send("Hello");
            Assert.Equal("ERR Hello", _client.ReadLine());
        }

        /// <summary>The terminal sends a line; returns the movement line the client then receives, split at '|'.</summary>
        private string[] Read(string line)
        {
            _terminal.Connection.Send(line);
            string movement = _client.ReadLineStartingWith("OnlineMoviments_SC|");
            Assert.NotNull(movement);
            return movement.Split('|');
        }

        private static DataTable Moviments()
        {
            return DataBase.Query("SELECT * FROM Moviments ORDER BY movimentDate");
        }

        public void Dispose()
        {
            // Start may not have run, so client and host can still be null.
            if (_client != null)
                _client.Dispose();
            if (_host != null)
                _host.Dispose();
            _terminal.Dispose();
        }

        [Fact]
        public void GrantedEntryOpensDoorRecordsBroadcastsAndResetsLcd()
        {
            Start();
            string[] movement = Read("verify 7 1 0 1");

            Assert.Equal("relay 1 open", _terminal.Connection.ReadLine());
            // From index 2 the fields are number, name, decision text, terminal, door and
            // direction; index 8 holds the reason and index 9 the movement type id.
            Assert.Equal(new[] { "7", "Ana", "Acesso permitido", "Terminal 1", "Porta 1", "Entrada" }, movement.Skip(2).Take(6));
            Assert.Equal(Parameters.oidMovimentsTypeAccessGranted, movement[9]);
            // After the relay line the terminal receives an empty LCD text.
            Assert.Equal("lcd ", _terminal.Connection.ReadLine());
            DataRow stored = Moviments().Rows[0];
            Assert.Equal("e7", stored["idEmployees"]);
            Assert.Equal(Parameters.oidMovimentsDirectionEntry, stored["idMovimentsDirection"]);
        }

        [Fact]
        public void AntiPassbackDeniesSecondEntryUntilReset()
        {
            Sql("UPDATE Parameters SET isAntiPassback = @on", "@on", true);
            Start();
            // Entries at doors 1 and 1, then an exit at door 2: the repeated entry is denied with
            // the reason "Anti-passback", and the exit passes.
            Assert.Equal("Acesso permitido", Read("verify 7 1 0 1")[4]);
            string[] second = Read("verify 7 1 0 1");
            Assert.Equal("Acesso negado", second[4]);
            Assert.Equal("Anti-passback", second[8]);
            Assert.Equal("Acesso permitido", Read("verify 7 1 0 2")[4]);

            // After the exit another entry passes, and ResetAntiPassBack clears the state so the
            // next entry at door 1 passes too.
            Assert.Equal("Acesso permitido", Read("verify 7 1 0 1")[4]);
            _host.DeviceManager.ResetAntiPassBack();
            Assert.Equal("Acesso permitido", Read("verify 7 1 0 1")[4]);
        }

        [Theory]
        [InlineData("UPDATE Employees SET enable = @off", "Funcionário sem acesso")]
        [InlineData("UPDATE Employees SET hasAccess = @off", "Funcionário sem acesso")]
        [InlineData("INSERT INTO Holidays VALUES (@today)", "Feriado")]
        [InlineData("UPDATE Schedules SET startDate = @tomorrow", "Fora do horário")]
        public void DeniedReadsGiveTheirReason(string change, string reason)
        {
            // All three parameters are passed each time, and each statement uses only the one it
            // names.
            Sql(change, "@off", false, "@today", DateTime.Today, "@tomorrow", DateTime.Today.AddDays(1));
            Start();
            string[] movement = Read("verify 7 1 0 1");

            // A denied read opens relay 2 rather than relay 1.
            Assert.Equal("relay 2 open", _terminal.Connection.ReadLine());
            Assert.Equal("Acesso negado", movement[4]);
            Assert.Equal(reason, movement[8]);
            Assert.Equal(Parameters.oidMovimentsTypeAccessDenied, Moviments().Rows[0]["idMovimentsType"]);
        }

        [Fact]
        public void HolidaysPassWhenAllowed()
        {
            Sql("INSERT INTO Holidays VALUES (@today)", "@today", DateTime.Today);
            Sql("UPDATE Parameters SET allowAccessOnHolidays = @on", "@on", true);
            Start();
            Assert.Equal("Acesso permitido", Read("verify 7 1 0 1")[4]);
        }

        [Fact]
        public void UnknownCardGivesAnonymousDeniedLine()
        {
            Sql("DELETE FROM Doors WHERE idDoors = 2");
            Start();
            string[] movement = Read("card 555");

            Assert.Equal("relay 2 open", _terminal.Connection.ReadLine());
            // For an unknown card the line carries -1 and "Anónimo", and position 4 holds the type
            // id rather than the decision text; nothing is stored.
            Assert.Equal(new[] { "-1", "Anónimo", Parameters.oidMovimentsTypeAccessDenied }, movement.Skip(2).Take(3));
            Assert.Equal("Utilizador inexistente", movement[8]);
            Assert.Empty(Moviments().Rows);
        }

        [Fact]
        public void ClockTerminalOnlyRecords()
        {
            // With processMoviments off and this device type, the read is only recorded. No relay
            // line comes, and the exit direction of door 2 is kept.
            Sql("UPDATE Devices SET processMoviments = @off, devicesType = 'Clock_TFT_Netwave'", "@off", false);
            Start();
            Assert.Equal("Acesso permitido", Read("verify 7 1 0 2")[4]);

            Assert.Equal("lcd ", _terminal.Connection.ReadLine());
            Assert.Equal(Parameters.oidMovimentsDirectionExit, Moviments().Rows[0]["idMovimentsDirection"]);
        }

        [Theory]
        [InlineData(0, 20, "Acesso negado")]
        [InlineData(0, 26, "Acesso permitido")]
        [InlineData(1, 102, "Acesso negado")]
        public void OutsideTechnoTerminalsTakeDirectionAndDecisionFromTheTerminal(int attState, int eventType, string type)
        {
            Sql("UPDATE Devices SET processMoviments = @off, devicesType = 'SupremaOutsideTechno'", "@off", false);
            Start();
            string[] movement = Read("verify 7 1 " + attState + " 2 " + eventType);

            Assert.Equal(type, movement[4]);
            // The direction follows attState (0 entry, 1 exit) even at exit door 2. The decision
            // follows the event type: 26 grants, while 20 and 102 deny.
            Assert.Equal(attState == 0 ? "Entrada" : "Saída", movement[7]);
        }

        [Fact]
        public void PrintedTicketsOpenTheDoorUntilCleaned()
        {
            Sql("DELETE FROM Doors WHERE idDoors = 2");
            // Ticket T1 is valid for today, and T2 was never printed.
            Sql("INSERT INTO VisitorsPrintTickets VALUES ('T1', @now)", "@now", DateTime.Now);
            Start();
            Read("ticket T1");
            Assert.Equal("relay 1 open", _terminal.Connection.ReadLine());
            Read("ticket T2");
            Assert.Equal("lcd ", _terminal.Connection.ReadLine());
            Assert.Equal("relay 2 open", _terminal.Connection.ReadLine());

            // After the cleaning, T1 gets the same LCD and relay-2 reply as the unknown T2.
            _host.Run(form => form.CleanDailyVisitorsTickets());
            Read("ticket T1");
            Assert.Equal("lcd ", _terminal.Connection.ReadLine());
            Assert.Equal("relay 2 open", _terminal.Connection.ReadLine());
        }

        [Fact]
        public void FullParkingLotDenies()
        {
            Sql("UPDATE Devices SET parkingLotControler = @on", "@on", true);
            // The lot and its link to device 1 make the read deny with relay 2 and store no
            // movement.
            Sql("INSERT INTO ParkingLots VALUES ('p', 50, 51)");
            Sql("INSERT INTO ParkingLotsDevices VALUES ('p', '1')");
            Start();
            Read("verify 7 1 0 1");
            Assert.Equal("relay 2 open", _terminal.Connection.ReadLine());
            Assert.Empty(Moviments().Rows);
        }

        [Fact]
        public void ZoneCapacityCountsPeopleInside()
        {
            // Capacity 1. After 7 enters and 8 enters and leaves, occupation is 1.
            Sql("INSERT INTO AccessZones (idAccessZones, code, capacity) VALUES ('z', 'Z1', 1)");
            Sql("INSERT INTO AccessZonesDevices VALUES ('z', '1')");
            AddEmployee(8, "Rui", "day");
            Start();
            Read("verify 7 1 0 1");
            Read("verify 8 1 0 1");
            Read("verify 8 1 0 2");
            Assert.Equal(1, Convert.ToInt32(DataBase.Scalar("SELECT occupation FROM AccessZones")));

            // Occupation is zeroed, and CheckAccessZoneCapacity recomputes it back to 1.
            Sql("UPDATE AccessZones SET occupation = 0");
            _host.Run(form => form.CheckAccessZoneCapacity());
            Assert.Equal(1, Convert.ToInt32(DataBase.Scalar("SELECT occupation FROM AccessZones")));
        }

        private static void AddVisitor(int number, string name, DateTime expireDate)
        {
            // The visitor, its requisition and its schedule all share the id "v" plus the number.
            // The card is 9000 + number, so visitor 50 holds card "9050".
            Sql("INSERT INTO Visitors (idVisitors, number, name, idVisitorCardRequisition) VALUES (@id, @number, @name, @id)",
                "@id", "v" + number, "@number", number, "@name", name);
            Sql("INSERT INTO VisitorCardRequisition (idVisitorCardRequisition, idVisitors, cardNumber, expireDate) VALUES (@id, @id, @card, @expire)",
                "@id", "v" + number, "@card", (9000 + number).ToString(), "@expire", expireDate);
            Sql("INSERT INTO Schedules (idSchedules, idVisitors, idDevices, idTimeZones, startDate, endDate) VALUES (@id, @id, '1', 'day', @from, @to)",
                "@id", "v" + number, "@from", DateTime.Today.AddDays(-1), "@to", DateTime.Today.AddDays(1));
        }

        [Fact]
        public void VisitorsPassWithAValidCardRequisition()
        {
            // Visitor 50's card expires tomorrow, and visitor 51's card expired yesterday.
            AddVisitor(50, "Rita", DateTime.Today.AddDays(1));
            AddVisitor(51, "Zé", DateTime.Today.AddDays(-1));
            Start();
            string[] granted = Read("verify 50 4 0 1");
            Assert.Equal(new[] { "50", "Rita", "Acesso permitido" }, granted.Skip(2).Take(3));
            Assert.Equal("relay 1 open", _terminal.Connection.ReadLine());

            Sql("UPDATE VisitorCardRequisition SET returned = @on WHERE idVisitors = 'v50'", "@on", true);
            // A returned card and an expired card give the same reason.
            Assert.Equal("Cartão devolvido ou expirado", Read("verify 50 4 0 1")[8]);
            Assert.Equal("Cartão devolvido ou expirado", Read("verify 51 4 0 1")[8]);
        }

        [Fact]
        public void VisitorsNeedCreditUnderCardBalanceControl()
        {
            AddVisitor(50, "Rita", DateTime.Today.AddDays(1));
            Sql("UPDATE Parameters SET cardBalanceControl = @on", "@on", true);
            // Credit equal to debit denies with "Sem saldo", and raising credit to 6 lets the same
            // read pass.
            Sql("INSERT INTO Acounts (idAcounts, idVisitors, credit, debit) VALUES ('a', 'v50', 5, 5)");
            Start();
            Assert.Equal("Sem saldo", Read("verify 50 4 0 1")[8]);

            Sql("UPDATE Acounts SET credit = 6");
            Assert.Equal("Acesso permitido", Read("verify 50 4 0 1")[4]);
        }

        [Fact]
        public void MasterVisitorIsShownAsTheVisitorUnderIt()
        {
            AddVisitor(50, "Rita", DateTime.Today.AddDays(1));
            AddVisitor(52, "Filho", DateTime.Today.AddDays(1));
            Sql("UPDATE Visitors SET allowMasterAssociation = @on WHERE number = 50", "@on", true);
            Sql("INSERT INTO VisitorsAssociations VALUES ('v50', 'v52')");
            Start();
            // Reading master visitor 50 shows the associated visitor 52 instead.
            Assert.Equal(new[] { "52", "Filho", "Acesso permitido" }, Read("verify 50 4 0 1").Skip(2).Take(3));
        }

        [Fact]
        public void DuplicatedVisitorMovementsAreFound()
        {
            DateTime date = DateTime.Today.AddHours(10);
            // No host is needed, because the movement goes straight to the database.
            new VisitorMoviments { IdVisitor = "v50", Number = 50, MovimentDate = date }.AddMoveDB();

            // Only the same number at the exact same time counts as a duplicate; one second later
            // or another number does not.
            Assert.True(new VisitorMoviments().IsDuplicatedMovementLog(50, date));
            Assert.False(new VisitorMoviments().IsDuplicatedMovementLog(50, date.AddSeconds(1)));
            Assert.False(new VisitorMoviments().IsDuplicatedMovementLog(51, date));
        }

        [Theory]
        [InlineData(1, "08:50", true)]
        [InlineData(1, "08:49", false)]
        [InlineData(1, "18:01", false)]
        [InlineData(2, "18:10", true)]
        [InlineData(2, "18:11", false)]
        [InlineData(2, "08:59", false)]
        public void SchedulesWidenByTheToleranceOfTheDoorsDirection(int door, string time, bool granted)
        {
            // Eva's office zone runs 09:00 to 18:00.
            AddEmployee(9, "Eva", "office");
            Employees employee = new Employees();
            employee.LoadEmployeeData(9);
            Doors accessDoor = (Doors)Doors.LoadDeviceDoors("1")[door];

            // With the arguments given, entry door 1 widens only the start by ten minutes: 08:50
            // passes, while 08:49 and 18:01 fail. Exit door 2 widens only the end: 18:10 passes,
            // while 18:11 and 08:59 fail.
            Assert.Equal(granted, employee.HasEmployeeAccess(9, "1", DateTime.Today + TimeSpan.Parse(time), 1, accessDoor, false, true, 10, 10, true, false, door, 0, ""));
        }
    }
}
