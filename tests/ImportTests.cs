/*
 * Tests the import of users from a terminal into the database. Each test resets the database and
 * starts a Terminal whose port is registered as device 1. It then seeds employees, visitors, cards
 * and fingerprints with plain SQL. Inside a ManagerHost it puts users on the device through its
 * DeviceConnection and files a get-users command, which CheckCommands processes. The host is
 * disposed before the rows are read back as "/"- and ","-joined text and compared with the
 * expected strings. The order matters: AddTerminal needs the Terminal's port, and users must be
 * put before GetUsers for the command to find them.
 */
using System;
using System.Data;
using System.Linq;
using AccessLogic;
using AccessLogic.AccessCore;
using DeviceConnections;
using Xunit;

namespace Tests
{
    public class ImportTests
    {
        /// <summary>
        /// The ids of the two fingerprint types; the template tests below compare the rows'
        /// idFingerPrintType against them.
        /// </summary>
        private const string ZK = Parameters.oidFingerPrintTypeZK, Suprema = Parameters.oidFingerPrintTypeSuprema;
        /// <summary>
        /// Six known bytes as Base64 text. The face tests hand this text to the device and expect
        /// the same six raw bytes back in Faces.template, so the import is expected to store the
        /// decoded bytes.
        /// </summary>
        private static readonly string Template = Convert.ToBase64String(new byte[] { 1, 2, 3, 4, 5, 6 });

        public ImportTests()
        {
            // xUnit builds a new instance for every test, so this Reset runs before each one and
            // rows from one test do not reach the next.
            TestDatabase.Reset();
        }

        private static void Sql(string sql, params object[] parameters)
        {
            // Parameters go as alternating name and value pairs, as every call here passes them
            // ("@id", value, "@number", value, ...).
            DataBase.Execute(sql, parameters);
        }

        /// <summary>The rows of the query, columns joined by "/", rows by ",".</summary>
        private static string Rows(string sql, params object[] parameters)
        {
            // ItemArray values are joined through ToString, so a DBNull shows as empty text and a
            // boolean shows as True or False. For example, the rows (1000, NULL) and (77, 5) give
            // "1000/,77/5", and a query with no rows gives "".
            return string.Join(",", DataBase.Query(sql, parameters).Rows.Cast<DataRow>().Select(r => string.Join("/", r.ItemArray)));
        }

        private static DeviceConnection Device(ManagerHost host)
        {
            // "1" is the device id that AddTerminal registers. The cast gives access to
            // SetUserInfo, SetEnrollData and SetFace.
            return (DeviceConnection)host.DeviceManager.DeviceList["1"];
        }

        private static void PutUser(ManagerHost host, int number, string password, string card, string name = "Terminal")
        {
            // The name defaults to "Terminal". The tests expect a known person to keep the
            // database name "Base" instead of taking this one.
            Device(host).SetUserInfo(number, name, password, 0, true, card, true, "", "", "");
        }

        /// <summary>Puts a get-users request for device 1, runs CheckCommands and gives the row's success.</summary>
        private static string GetUsers(ManagerHost host)
        {
            // Files command row 'g' for device 1 with the get-users type. Only a closed row is
            // read back, so a command left unprocessed gives "" rather than a success value.
            Sql("INSERT INTO CommandsDevices (idCommandsDevices, idDevices, idCommandsDevicesType, command, createdAt) VALUES ('g', '1', @type, '0', @now)",
                "@type", Parameters.oidCommandsGetUsers, "@now", DateTime.Now);
            host.Run(form => form.CheckCommands());
            return Rows("SELECT success FROM CommandsDevices WHERE idCommandsDevices = 'g' AND closedAt IS NOT NULL");
        }

        private static void AddTerminal(Terminal terminal, string devicesType = "F18", params string[] flags)
        {
            // Each flag is put straight into the SQL text as a Devices column name and set true.
            // The UPDATE has no WHERE, which here reaches only device 1.
            TestDatabase.AddDevice("1", terminal.Port, devicesType: devicesType);
            foreach (string flag in flags)
                Sql("UPDATE Devices SET " + flag + " = @on", "@on", true);
        }

        private static void Employee(int number, string password, string card)
        {
            // Employee(20, "old", "2000") gives id e20, named Base, with password old and one card
            // 2000.
            Sql("INSERT INTO Employees (idEmployees, number, name, password) VALUES (@id, @number, 'Base', @password)", "@id", "e" + number, "@number", number, "@password", password);
            Sql("INSERT INTO Cards (idCards, idEmployees, number) VALUES (@id, @emp, @card)", "@id", Guid.NewGuid().ToString(), "@emp", "e" + number, "@card", card);
        }

        private static void Finger(string idFingerPrints, string idEmployee, string type)
        {
            // Each seeded fingerprint has finger index 0 and the one-byte template {9}. The tests
            // tell seeded rows from imported ones by their ids 'zk' and 'suprema'.
            Sql("INSERT INTO FingerPrints (idFingerPrints, idEmployees, fingerIndex, template, idFingerPrintType) VALUES (@id, @emp, 0, @t, @type)",
                "@id", idFingerPrints, "@emp", idEmployee, "@t", new byte[] { 9 }, "@type", type);
        }

        private static void Visitor(int number, string card)
        {
            // Visitor(30, "3000") gives visitor v30 and requisition r30 with card 3000, and each
            // row points at the other.
            Sql("INSERT INTO Visitors (idVisitors, number, name, idVisitorCardRequisition) VALUES (@id, @number, 'Base', @req)", "@id", "v" + number, "@number", number, "@req", "r" + number);
            Sql("INSERT INTO VisitorCardRequisition (idVisitorCardRequisition, idVisitors, cardNumber) VALUES (@req, @id, @card)", "@req", "r" + number, "@id", "v" + number, "@card", card);
        }

        [Fact]
        public void GetUsersImportsNewAndUpdatesKnownPeople()
        {
            using (Terminal terminal = new Terminal())
            {
                AddTerminal(terminal, "F18", "getFingerPrints", "getFaces");
                Employee(20, "old", "2000");
                Finger("zk", "e20", ZK);
                Finger("suprema", "e20", Suprema);
                Visitor(30, "3000");
                // With the first visitor number at 900, user 901 is expected to be imported as a
                // visitor, while 10 and 20 become employees.
                Sql("UPDATE Parameters SET visitorsFirstNumber = 900");

                using (ManagerHost host = new ManagerHost())
                {
                    // New visitor 901: the test expects card 9000 on its requisition and one
                    // DevicesVisitors row for it.
                    PutUser(host, 901, "9", "9000", "Visita");
                    // New employee 10 has two fingerprints (fingers 0 and 1) and a face at index
                    // 50. With getFingerPrints and getFaces set, all three are expected to be
                    // imported, with the fingerprints typed ZK for an F18.
                    PutUser(host, 10, "1010", "1000", "Nova");
                    Device(host).SetEnrollData(10, 0, 0, Template, 0);
                    Device(host).SetEnrollData(10, 1, 0, Template, 0);
                    Device(host).SetFace(1, 10, 50, Template, Template.Length);
                    // Known employee 20: password 2020 and card 2001 are expected to replace old
                    // and 2000, while the name stays Base.
                    PutUser(host, 20, "2020", "2001");
                    // This one fingerprint is expected to replace the ZK-typed 'zk' row with a new
                    // one, while 'suprema' is kept.
                    Device(host).SetEnrollData(20, 0, 0, Template, 0);
                    // Known visitor 30 with no card: the password is expected to change to 3131
                    // and the name to stay Base.
                    PutUser(host, 30, "3131", "");

                    Assert.Equal("1", GetUsers(host));
                }

                string id = Rows("SELECT idEmployees FROM Employees WHERE number = 10 AND name = 'Nova' AND password = '1010' AND enable = @yes AND hasAccess = @yes", "@yes", true);
                // "1000/" means card number 1000 with an empty numberIntegration, since this
                // terminal has no isIntegrated flag.
                Assert.Equal("1000/", Rows("SELECT number, numberIntegration FROM Cards WHERE idEmployees = @id", "@id", id));
                Assert.Equal("0/" + ZK + ",1/" + ZK, Rows("SELECT fingerIndex, idFingerPrintType FROM FingerPrints WHERE idEmployees = @id ORDER BY fingerIndex", "@id", id));
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, DataBase.Scalar("SELECT template FROM Faces WHERE idEmployees = @id AND faceIndex = 50", "@id", id));
                Assert.Equal("Base/2020/2001", Rows("SELECT name, password, c.number FROM Employees e JOIN Cards c ON c.idEmployees = e.idEmployees WHERE e.number = 20"));
                Assert.Equal("suprema,new", Rows("SELECT CASE WHEN idFingerPrints IN ('zk', 'suprema') THEN idFingerPrints ELSE 'new' END FROM FingerPrints WHERE idEmployees = 'e20' ORDER BY idFingerPrintType"));
                Assert.Equal("Base/3131", Rows("SELECT name, password FROM Visitors WHERE idVisitors = 'v30'"));
                Assert.Equal("Visita/9000/1", Rows("SELECT name, cardNumber, (SELECT COUNT(*) FROM DevicesVisitors d WHERE d.idVisitors = v.idVisitors) " +
                                                    "FROM Visitors v JOIN VisitorCardRequisition r ON r.idVisitors = v.idVisitors WHERE v.number = 901"));
                // "2/1/4": two DevicesEmployees rows for device 1 (employees 10 and 20), one
                // DevicesVisitors row for v30, and one audit line for each of the four users put.
                Assert.Equal("2/1/4", Rows("SELECT (SELECT COUNT(*) FROM DevicesEmployees WHERE idDevices = '1'), (SELECT COUNT(*) FROM DevicesVisitors WHERE idVisitors = 'v30'), " +
                                           "(SELECT COUNT(*) FROM SystemAudit WHERE description LIKE 'Importado % do terminal Terminal 1')"));
            }
        }

        [Theory]
        [InlineData("", "50")]
        [InlineData("-1", "50")]
        [InlineData("0", "50")]
        [InlineData("77", "77,77")]
        public void NoCardValuesWriteNoCard(string card, string stored)
        {
            using (Terminal terminal = new Terminal())
            {
                AddTerminal(terminal);
                Employee(5, "1", "50");

                using (ManagerHost host = new ManagerHost())
                {
                    PutUser(host, 5, "1", card);
                    PutUser(host, 6, "1", card);
                    GetUsers(host);
                }

                Assert.Equal(stored, Rows("SELECT number FROM Cards ORDER BY number"));
            }
        }

        [Theory]
        [InlineData(true, "1")]
        [InlineData(false, "0")]
        public void FaceIsImportedWhenTheTerminalGivesOne(bool getFaces, string faces)
        {
            using (Terminal terminal = new Terminal())
            {
                // Without the getFaces flag, the face put on the device is expected to be left
                // out, so Faces stays empty.
                AddTerminal(terminal, "F18", getFaces ? new[] { "getFaces" } : new string[0]);

                using (ManagerHost host = new ManagerHost())
                {
                    PutUser(host, 5, "1", "");
                    Device(host).SetFace(1, 5, 50, Template, Template.Length);
                    GetUsers(host);
                }

                Assert.Equal(faces, Rows("SELECT COUNT(*) FROM Faces"));
            }
        }

        [Theory]
        [InlineData(false, "305419896", "305419896/")]
        [InlineData(true, "305419896", "3430008/305419896")]
        [InlineData(true, "4660", "4660/4660")]
        public void IntegratedTerminalStoresConvertedCardAndNumberRead(bool conversion, string card, string stored)
        {
            using (Terminal terminal = new Terminal())
            {
                AddTerminal(terminal, "F18", conversion ? new[] { "isIntegrated", "needCardConversion" } : new string[0]);

                using (ManagerHost host = new ManagerHost())
                {
                    PutUser(host, 5, "1", card);
                    GetUsers(host);
                }

                Assert.Equal(stored, Rows("SELECT number, numberIntegration FROM Cards"));
            }
        }

        [Theory]
        [InlineData("F18", "suprema,new")]
        [InlineData("BIO_ENTRY_P", "new,zk")]
        public void KnownEmployeeGetsTemplatesOfTheTerminalsMakeReplaced(string devicesType, string templates)
        {
            using (Terminal terminal = new Terminal())
            {
                AddTerminal(terminal, devicesType, "getFingerPrints");
                Employee(5, "1", "50");
                Finger("zk", "e5", ZK);
                Finger("suprema", "e5", Suprema);

                using (ManagerHost host = new ManagerHost())
                {
                    PutUser(host, 5, "1", "");
                    Device(host).SetEnrollData(5, 0, 0, Template, 0);
                    GetUsers(host);
                }

                Assert.Equal(templates, Rows("SELECT CASE WHEN idFingerPrints IN ('zk', 'suprema') THEN idFingerPrints ELSE 'new' END FROM FingerPrints ORDER BY idFingerPrintType"));
            }
        }

        [Theory]
        [InlineData("3001", true)]
        [InlineData("3000", false)]
        public void KnownVisitorReturnsOtherCardAndChargesAccountToTheNewRequisition(string card, bool returned)
        {
            using (Terminal terminal = new Terminal())
            {
                AddTerminal(terminal);
                Visitor(30, "3000");
                Visitor(50, "5000");
                // Account 'a' of visitor 30 holds credit 10 and debit 2. The test expects it to be
                // closed and a new open 0/0 account to be added, whichever card is read.
                Sql("INSERT INTO Acounts (idAcounts, idVisitors, credit, debit) VALUES ('a', 'v30', 10, 2)");

                using (ManagerHost host = new ManagerHost())
                {
                    PutUser(host, 30, "1", card);
                    GetUsers(host);
                }

                // A bool gives "True" or "False" through ToString, matching how Rows prints
                // boolean columns. Only a card other than 3000 marks r30 returned, and visitor
                // 50's r50 is expected untouched.
                Assert.Equal(returned + "/False", Rows("SELECT r.returned, o.returned FROM VisitorCardRequisition r, VisitorCardRequisition o WHERE r.idVisitorCardRequisition = 'r30' AND o.idVisitorCardRequisition = 'r50'"));
                // The requisition now linked from visitor 30 is expected to carry the card read
                // and the 10 and 2 of the account, and not to be returned.
                Assert.Equal(card + "/10/2/False", Rows("SELECT cardNumber, credit, debit, returned FROM VisitorCardRequisition r JOIN Visitors v ON v.idVisitorCardRequisition = r.idVisitorCardRequisition WHERE v.number = 30"));
                Assert.Equal("10/2/True,0/0/False", Rows("SELECT credit, debit, closed FROM Acounts ORDER BY credit DESC"));
            }
        }

        [Fact]
        public void RequestForDisconnectedTerminalClosesWithSuccessZero()
        {
            // No Terminal is started here, so nothing listens on the device's port. The request is
            // still expected to be closed, with success 0, rather than left open, which GetUsers
            // would report as "".
            TestDatabase.AddDevice("1", ManagerHost.FreePort());
            using (ManagerHost host = new ManagerHost())
                Assert.Equal("0", GetUsers(host));
        }
    }
}
