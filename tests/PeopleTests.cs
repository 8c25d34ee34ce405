/*
 * Runs the people-sending paths of the device manager against fake terminals. Each test resets the
 * database, seeds rows through the small SQL helpers and starts a ManagerHost. It then drives one
 * entry point (a queued command, a DeviceManager call or a form routine through host.Run) and
 * reads back what the terminal holds through its device connection and what the database kept.
 * AppSetting swaps an appSettings value for the length of a using block, and the tests open it
 * before creating the ManagerHost. Row ids follow fixed patterns such as "e7", "v501" and "tz5",
 * which later SQL and assertions rely on.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading;
using AccessLogic.AccessCore;
using DeviceConnections;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Sets an appSettings value until disposed, then restores it. Mono keeps the configuration it
    /// read first (its RefreshSection does nothing), so the value goes into that kept configuration;
    /// elsewhere it is saved to the config file and the section refreshed.
    /// </summary>
    public sealed class AppSetting : IDisposable
    {
        private readonly string _key;
        /// <summary>
        /// Value read before the change, or null when the key was absent; in that case Dispose
        /// removes the key again.
        /// </summary>
        private readonly string _previous;

        public AppSetting(string key, string value)
        {
            _key = key;
            _previous = ConfigurationManager.AppSettings[key];
            Set(key, value);
        }

        private static void Set(string key, string value)
        {
            // Looks for a non-public static configSystem field and a non-public cfg field on its
            // value. On runtimes without them the ?. chain yields null, and the file route below
            // is used.
            object system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
            FieldInfo kept = system?.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance);
            Configuration configuration = kept != null ? (Configuration)kept.GetValue(system) : ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Removing first leaves the key absent when value is null, and otherwise makes the new
            // value the only entry for the key.
            configuration.AppSettings.Settings.Remove(key);
            if (value != null)
                configuration.AppSettings.Settings.Add(key, value);
            if (kept == null)
            {
                // Only modified settings are written, and the refresh makes the next AppSettings
                // read load the section from the file again.
                configuration.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");
            }
        }

        public void Dispose()
        {
            Set(_key, _previous);
        }
    }

    public class PeopleTests
    {
        /// <summary>
        /// Captured once for the class, so the dates Schedule writes and the dates the tests assert
        /// come from the same day even if a run crosses midnight.
        /// </summary>
        private static readonly DateTime Today = DateTime.Today;

        public PeopleTests()
        {
            // xUnit builds a new instance for each test, so every test starts from a reset
            // database.
            TestDatabase.Reset();
        }

        private static void Sql(string sql, params object[] parameters)
        {
            DataBase.Execute(sql, parameters);
        }

        /// <summary>
        /// Inserts an employee whose id is "e" plus the number, with the name also used as
        /// deviceName and hasAccess false; Employee(7, "Ana") gives "e7". idGroups and idTimeZones
        /// stay null unless passed.
        /// </summary>
        private static string Employee(int number, string name, string password = "", string idGroups = null, string idTimeZones = null)
        {
            Sql("INSERT INTO Employees (idEmployees, number, name, deviceName, password, hasAccess, idGroups, idTimeZones) VALUES (@id, @number, @name, @name, @password, @no, @groups, @tz)",
                "@id", "e" + number, "@number", number, "@name", name, "@password", password, "@no", false, "@groups", idGroups, "@tz", idTimeZones);
            return "e" + number;
        }

        private static string Visitor(int number, string name, string card = null)
        {
            // A requisition row is made only when a card is given. Its fresh GUID links the
            // visitor to the card number, while a visitor without a card keeps a null requisition.
            string requisition = card == null ? null : Guid.NewGuid().ToString();
            Sql("INSERT INTO Visitors (idVisitors, number, name, password, idVisitorCardRequisition) VALUES (@id, @number, @name, '77', @req)",
                "@id", "v" + number, "@number", number, "@name", name, "@req", requisition);
            if (card != null)
                Sql("INSERT INTO VisitorCardRequisition (idVisitorCardRequisition, idVisitors, cardNumber) VALUES (@req, @id, @card)",
                    "@req", requisition, "@id", "v" + number, "@card", card);
            return "v" + number;
        }

        /// <summary>
        /// Cards get fresh GUID ids, so one employee can hold several. Active defaults to true and
        /// numberIntegration to empty.
        /// </summary>
        private static void Card(string idEmployee, string number, bool active = true, string integration = "")
        {
            Sql("INSERT INTO Cards (idCards, idEmployees, number, active, numberIntegration) VALUES (@id, @emp, @number, @active, @integration)",
                "@id", Guid.NewGuid().ToString(), "@emp", idEmployee, "@number", number, "@active", active, "@integration", integration);
        }

        private static byte[] Finger(string person, string id, int index)
        {
            // Each byte is i + index, wrapped by the byte cast, so the fingers of one person
            // differ: index 1 gives 1, 2, … 255, 0, 1 and so on. The person argument is a column
            // name joined into the SQL text.
            byte[] template = Enumerable.Range(0, 768).Select(i => (byte)(i + index)).ToArray();
            Sql("INSERT INTO FingerPrints (idFingerPrints, " + person + ", fingerIndex, template) VALUES (@id, @person, @index, @template)",
                "@id", Guid.NewGuid().ToString(), "@person", id, "@index", index, "@template", template);
            return template;
        }

        private static string TimeZone(int number)
        {
            // Every zone runs 08:00 to 18:00; only its number and its "tz" id differ.
            Sql("INSERT INTO TimeZones (idTimeZones, numberTimeZones, startTime, endTime) VALUES (@id, @number, '08:00', '18:00')", "@id", "tz" + number, "@number", number);
            return "tz" + number;
        }

        /// <summary>
        /// owner is the column name (idEmployees, idVisitors or idGroups) joined into the SQL. By
        /// default the schedule runs from yesterday to 30 days after Today.
        /// </summary>
        private static void Schedule(string owner, string id, string idDevice, string idTimeZones, int startDays = -1, int endDays = 30)
        {
            Sql("INSERT INTO Schedules (idSchedules, " + owner + ", idDevices, idTimeZones, startDate, endDate) VALUES (@id, @owner, @device, @tz, @start, @end)",
                "@id", Guid.NewGuid().ToString(), "@owner", id, "@device", idDevice, "@tz", idTimeZones, "@start", Today.AddDays(startDays), "@end", Today.AddDays(endDays));
        }

        private static void DeviceFlag(string idDevice, string flag)
        {
            // flag is a Devices column name joined into the SQL and set to true for that device.
            Sql("UPDATE Devices SET " + flag + " = @on WHERE idDevices = @id", "@on", true, "@id", idDevice);
        }

        private static int Count(string sql, params object[] parameters)
        {
            // Convert.ToInt32 turns a null scalar into 0. So SendUser reads 0 both when the
            // command failed and when no closed row was found.
            return Convert.ToInt32(DataBase.Scalar(sql, parameters));
        }

        private static DeviceConnection Device(ManagerHost host, string idDevice)
        {
            // The cast fails if the device list holds another connection type under that id.
            return (DeviceConnection)host.DeviceManager.DeviceList[idDevice];
        }

        /// <summary>The user row the terminal holds for the number, null when it holds none.</summary>
        private static DataRow UserOn(ManagerHost host, string idDevice, int number)
        {
            return Device(host, idDevice).GetAllUserInfo(true, true, false).Select("dwEnrollNumber = " + number).FirstOrDefault();
        }

        private static string[] Fingers(DataRow user)
        {
            // Each user row carries its finger templates as a nested DataTable. The strings come
            // back in that table's row order, which the tests compare with Base64 of the bytes
            // Finger stored.
            return ((DataTable)user["fingers"]).Rows.Cast<DataRow>().Select(r => r["template"].ToString()).ToArray();
        }

        /// <summary>Puts a send-user request for device 1, runs CheckCommands and gives the closed row's success.</summary>
        private static int SendUser(ManagerHost host, string payload)
        {
            string id = Guid.NewGuid().ToString();
            // The command is queued for device '1' with the send-user type. CheckCommands runs
            // inside the host, and success is read only once closedAt has been set.
            Sql("INSERT INTO CommandsDevices (idCommandsDevices, idDevices, idCommandsDevicesType, command, createdAt) VALUES (@id, '1', @type, @payload, @now)",
                "@id", id, "@type", AccessLogic.Parameters.oidCommandsSendUser, "@payload", payload, "@now", DateTime.Now);
            host.Run(form => form.CheckCommands());
            return Count("SELECT success FROM CommandsDevices WHERE idCommandsDevices = @id AND closedAt IS NOT NULL", "@id", id);
        }

        [Fact]
        public void SendUserPutsEmployeeWithShortestCardTemplatesAndSchedule()
        {
            using (Terminal terminal = new Terminal())
            using (new AppSetting("RENVENO", "true"))
            {
                TestDatabase.AddDevice("1", terminal.Port, devicesType: "NBioStation");
                string idEmployee = Employee(7, "Ana", "1234");
                Card(idEmployee, "12345678");
                Card(idEmployee, "99", active: false);
                Card(idEmployee, "4321");
                byte[] first = Finger("idEmployees", idEmployee, 0);
                byte[] second = Finger("idEmployees", idEmployee, 1);
                Schedule("idEmployees", idEmployee, "1", TimeZone(5));

                using (ManagerHost host = new ManagerHost())
                {
                    // Employee 7 exists, so the first request succeeds. No employee has number 99
                    // (only a card does), so the second closes with success 0.
                    Assert.Equal(1, SendUser(host, "7|True|True|True|False|True|0|0"));
                    Assert.Equal(0, SendUser(host, "99|True|True|True|False|True|0|0"));

                    DataRow user = UserOn(host, "1", 7);
                    Assert.Equal("Ana", user["name"]);
                    // Of the three cards the inactive "99" is passed over, and "4321" wins over
                    // "12345678" as the shorter active number.
                    Assert.Equal("4321", user["card"]);
                    Assert.Equal(new[] { Convert.ToBase64String(first), Convert.ToBase64String(second) }, Fingers(user));
                    // Dates reach the terminal as yyyyMMdd, from the default schedule of Today −1
                    // to Today +30.
                    Assert.Equal(Today.AddDays(-1).ToString("yyyyMMdd"), user["startDate"]);
                    Assert.Equal(Today.AddDays(30).ToString("yyyyMMdd"), user["endDate"]);
                    Assert.Equal("5", user["timeZone"]);
                    Assert.Equal(1, Count("SELECT COUNT(*) FROM DevicesEmployees WHERE idDevices = '1' AND idEmployees = @id", "@id", idEmployee));
                    // Employee inserts hasAccess as false, so this count shows that the send
                    // marked the employee as having access.
                    Assert.Equal(1, Count("SELECT COUNT(*) FROM Employees WHERE hasAccess = @yes", "@yes", true));
                }
            }
        }

        [Fact]
        public void SendVisitorPutsVisitorWithCardTemplateAndSchedule()
        {
            using (Terminal terminal = new Terminal())
            {
                TestDatabase.AddDevice("1", terminal.Port);
                string idVisitor = Visitor(501, "Alexandra", "555");
                byte[] template = Finger("idVisitors", idVisitor, 2);
                Schedule("idVisitors", idVisitor, "1", TimeZone(5), -2, 3);

                using (ManagerHost host = new ManagerHost())
                {
                    Assert.Equal(1, SendUser(host, "501|True|True|True|False|True|99|0"));

                    DataRow user = UserOn(host, "1", 501);
                    // The stored name "Alexandra" comes back as its first eight characters.
                    Assert.Equal("Alexandr", user["name"]);
                    Assert.Equal("555", user["card"]);
                    Assert.Equal(new[] { Convert.ToBase64String(template) }, Fingers(user));
                    // The −2 to +3 day schedule is checked as one joined string.
                    Assert.Equal(Today.AddDays(-2).ToString("yyyyMMdd") + Today.AddDays(3).ToString("yyyyMMdd"), user["startDate"] + "" + user["endDate"]);
                    Assert.Equal(1, Count("SELECT COUNT(*) FROM DevicesVisitors WHERE idDevices = '1' AND idVisitors = @id", "@id", idVisitor));
                }
            }
        }

        [Fact]
        public void SendVisitorTakesFirstGroupWithScheduleOnTheDevice()
        {
            using (Terminal terminal = new Terminal())
            {
                TestDatabase.AddDevice("1", terminal.Port, devicesType: "ZK_INBIO");
                string idVisitor = Visitor(502, "Rui");
                // The visitor is in two groups. g1 is scheduled on device 1 with zone 4 and −5 to
                // +5 days; g2 is scheduled only on device 2 with zone 6.
                Sql("INSERT INTO VisitorsGroups VALUES (@v, 'g1'), (@v, 'g2')", "@v", idVisitor);
                Schedule("idGroups", "g1", "1", TimeZone(4), -5, 5);
                Schedule("idGroups", "g2", "2", TimeZone(6));

                using (ManagerHost host = new ManagerHost())
                {
                    // Read as a door bitmask like doorsInBio below, 3 is binary 11, so doors 1 and
                    // 2 are written. Door 2 then shows g1's data, and door 4 holds nothing.
                    Assert.True(host.DeviceManager.SetVisitorDevice("1", 502, true, false, false, false, true, 99, 3));

                    DataRow user = Device(host, "1").GetAllUserInfoInbioDoors(false, 2).Rows[0];
                    Assert.Equal(Today.AddDays(5).ToString("yyyyMMdd"), user["endDate"]);
                    Assert.Equal("4", user["timeZone"]);
                    Assert.Equal(0, Device(host, "1").GetAllUserInfoInbioDoors(false, 4).Rows.Count);
                }
            }
        }

        [Theory]
        [InlineData(5, "1,3")]
        [InlineData(12, "3,4")]
        [InlineData(16, "")]
        public void InbioDoorBitmaskPicksMultiCardDoors(int doorsInBio, string doors)
        {
            using (Terminal terminal = new Terminal())
            using (new AppSetting("InbioMultiCard", "true"))
            {
                TestDatabase.AddDevice("1", terminal.Port, devicesType: "Inbio5Standard");
                Employee(8, "Rita", idGroups: "3");

                using (ManagerHost host = new ManagerHost())
                {
                    Assert.True(host.DeviceManager.SetUserDevice("1", 8, true, false, false, false, true, 0, doorsInBio));

                    // ReadConfig returns ';'-separated settings, and Substring(11) drops the
                    // eleven characters of "multicards=".
                    string multiCards = Device(host, "1").ReadConfig().Split(';').Single(p => p.StartsWith("multicards=")).Substring(11);
                    // Each entry has its door after the '/'. doorsInBio 5 (binary 101) expects
                    // doors 1 and 3, 12 (1100) expects doors 3 and 4, and 16 (10000) expects no
                    // entry.
                    Assert.Equal(doors, string.Join(",", multiCards.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(m => m.Split('/')[1])));
                    Assert.All(multiCards.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), m => Assert.StartsWith("8000", m));
                }
            }
        }

        [Theory]
        [InlineData("AlvaRex", "F18", false, 0, null)]
        [InlineData("AlvaRex", "F18", true, 0, "")]
        [InlineData("RENVENO", "NBioStation", false, 0, "")]
        [InlineData("RENVENO", "NBioStation", true, 0, "8")]
        [InlineData("RENVENO", "NBioStation", false, 1, "255")]
        [InlineData("FCP", "BIO_ENTRY_P", false, 0, "")]
        [InlineData("FCP", "BIO_ENTRY_P", false, 6, "6")]
        public void SiteSettingsDecideWhatIsSent(string setting, string devicesType, bool timeDevice, int timeZone, string sentTimeZone)
        {
            using (Terminal terminal = new Terminal())
            using (new AppSetting(setting, "true"))
            {
                TestDatabase.AddDevice("1", terminal.Port, devicesType: devicesType);
                if (timeDevice)
                    DeviceFlag("1", "isTimeDevice");
                // FCP runs the visitor path and the other settings run the employee path, each for
                // person number 9.
                string id = setting == "FCP" ? Visitor(9, "Eva") : Employee(9, "Eva");
                if (timeZone != 0)
                    Schedule(setting == "FCP" ? "idVisitors" : "idEmployees", id, "1", TimeZone(timeZone));

                using (ManagerHost host = new ManagerHost())
                {
                    if (setting == "FCP")
                        host.DeviceManager.SetVisitorDevice("1", 9, true, false, false, false, true, 99, 0);
                    else
                        host.DeviceManager.SetUserDevice("1", 9, true, false, false, false, true, 0, 0);

                    DataRow user = UserOn(host, "1", 9);
                    // null means the terminal holds no user 9, as with AlvaRex on a device not
                    // flagged isTimeDevice; "" means the user was sent without a zone. Under
                    // RENVENO a zone-1 schedule is sent as "255" and a time device as "8".
                    Assert.Equal(sentTimeZone, user == null ? null : user["timeZone"]);
                }
            }
        }

        [Theory]
        [InlineData(false, "123456", "777", "123456")]
        [InlineData(true, "123456", "777", "777")]
        [InlineData(true, "123456", "0", "123456")]
        public void CardSentFollowsIntegrationConversion(bool conversion, string number, string integration, string sent)
        {
            using (Terminal terminal = new Terminal())
            {
                TestDatabase.AddDevice("1", terminal.Port);
                // Conversion needs both isIntegrated and needCardConversion. Then
                // numberIntegration replaces the card number unless it is "0", as the last row
                // shows.
                if (conversion)
                {
                    DeviceFlag("1", "isIntegrated");
                    DeviceFlag("1", "needCardConversion");
                }
                Card(Employee(3, "Luis"), number, integration: integration);

                using (ManagerHost host = new ManagerHost())
                {
                    Assert.True(host.DeviceManager.SetUserDevice("1", 3, true, true, false, false, true, 0, 0));
                    Assert.Equal(sent, UserOn(host, "1", 3)["card"]);
                }
            }
        }

        [Theory]
        [InlineData(3012345, 12345)]
        [InlineData(42, 42)]
        [InlineData(-1, -1)]
        public void NumberConversionsKeepFivePersonDigits(int number, int converted)
        {
            // Both conversions keep the last five digits of the seven-digit number (3012345
            // becomes 12345) and leave 42 and -1 as they are.
            Assert.Equal(converted, CommonMethods.ConvertDeviceToLanvotixNumber(number));
            Assert.Equal(converted, CommonMethods.ConvertInemToDeviceNumber(number));
        }

        [Fact]
        public void SetUserScheduleGivesEachDeviceItsRestrictionOrTheRequestedZone()
        {
            using (Terminal restricted = new Terminal())
            using (Terminal open = new Terminal())
            using (Terminal failing = new Terminal())
            {
                TestDatabase.AddDevice("3", restricted.Port);
                TestDatabase.AddDevice("2", open.Port);
                // Device 4 is the one expected in the returned list of devices that failed.
                TestDatabase.AddDevice("4", failing.Port, timeTrackDevicesType: "INBIO4");
                foreach (string id in new[] { "2", "3", "4" })
                    DeviceFlag(id, "isTimeZoneDevice");
                // Device 3 has zone 3 as its restriction, so it receives zone 3 whatever zone is
                // requested.
                Sql("INSERT INTO DevicesRestrictTimeZones VALUES ('3', @tz)", "@tz", TimeZone(3));
                // With inemConverter on, employee 7012345 lands on the terminals as 12345, the
                // number UserOn looks up below.
                Sql("UPDATE Parameters SET inemConverter = @on", "@on", true);
                string idEmployee = Employee(7012345, "Ines", "42");
                Card(idEmployee, "5", active: false);
                Card(idEmployee, "66");

                using (ManagerHost host = new ManagerHost())
                {
                    // The TimeZone(1) argument inserts tz1 before the call runs, and the later
                    // "tz1" call relies on that row.
                    Assert.Equal(new List<string> { "4" }, host.DeviceManager.SetUserSchedule(TimeZone(1), idEmployee));

                    // Device 3 keeps its restricted zone 3 while device 2 gets 255 for the
                    // requested zone, and the inactive card 5 is passed over for 66.
                    Assert.Equal("3", UserOn(host, "3", 12345)["timeZone"]);
                    Assert.Equal("255", UserOn(host, "2", 12345)["timeZone"]);
                    Assert.Equal("66", UserOn(host, "3", 12345)["card"]);

                    // An unknown employee fails the push, and the terminal takes reads again.
                    Assert.ThrowsAny<Exception>(() => host.DeviceManager.SetUserSchedule("tz1", "unknown"));
                    foreach (Terminal terminal in new[] { restricted, open, failing })
                    {
                        // Each terminal must see a new connection before the read is sent through
                        // it.
                        Assert.True(terminal.Accept());
                        terminal.Connection.Send("verify 9");
                    }
                    string[] ids = { "3", "2", "4" };
                    // Polls up to 50 times with 100 ms sleeps, about five seconds, until every
                    // device reports logs=1. The assertion after it then names any device that did
                    // not.
                    for (int i = 0; i < 50 && !ids.All(id => Device(host, id).ReadSystemInfo().Contains("logs=1")); i++)
                        Thread.Sleep(100);
                    Assert.All(ids, id => Assert.Contains("logs=1", Device(host, id).ReadSystemInfo()));
                }
            }
        }

        [Fact]
        public void ChangeDeviceTimezoneSendsEveryUserAfterAFailure()
        {
            using (Terminal terminal = new Terminal())
            {
                TestDatabase.AddDevice("1", terminal.Port);
                Employee(1, "Sem zona");
                Employee(2, "Com zona", idTimeZones: TimeZone(4));

                using (ManagerHost host = new ManagerHost())
                {
                    foreach (int number in new[] { 1, 2 })
                        Device(host, "1").SetUserInfo(number, "", "", 0, true, "", true, "", "", "");

                    // The call reports failure, yet both users are rewritten: employee 1, who has
                    // no zone, gets "", and employee 2 gets its zone 4.
                    Assert.False(host.DeviceManager.ChangeDeviceTimezone("1", "0"));
                    Assert.Equal("", UserOn(host, "1", 1)["timeZone"]);
                    Assert.Equal("4", UserOn(host, "1", 2)["timeZone"]);
                }
            }
        }

        [Fact]
        public void DeleteUsersFromDevicesDeletesAndReactivatesOnEnabledTerminals()
        {
            using (Terminal first = new Terminal())
            using (Terminal second = new Terminal())
            {
                TestDatabase.AddDevice("1", first.Port);
                TestDatabase.AddDevice("2", second.Port);
                // Device 3 is disabled and no terminal listens on its port, so the run must finish
                // without reaching it.
                TestDatabase.AddDevice("3", ManagerHost.FreePort(), enable: false);
                string gone = Employee(1, "Sai");
                Employee(2, "Volta");
                Sql("INSERT INTO DevicesEmployees VALUES ('1', @id), ('2', @id)", "@id", gone);
                // The queues hold person numbers: 1 to delete and 2 to reactivate.
                Sql("INSERT INTO EmployeesToDelete VALUES (1)");
                Sql("INSERT INTO EmployeesToReactivate VALUES (2)");

                using (ManagerHost host = new ManagerHost())
                {
                    foreach (string device in new[] { "1", "2" })
                        Device(host, device).SetUserInfo(1, "Sai", "", 0, true, "", true, "", "", "");

                    host.Run(form => form.DeleteUsersFromDevices());

                    foreach (string device in new[] { "1", "2" })
                    {
                        Assert.Null(UserOn(host, device, 1));
                        Assert.Equal("Volta", UserOn(host, device, 2)["name"]);
                    }
                    // Employee 1 loses all its DevicesEmployees rows, employee 2 gains one per
                    // enabled device (two), and both queues end empty.
                    Assert.Equal(0, Count("SELECT COUNT(*) FROM DevicesEmployees WHERE idEmployees = @id", "@id", gone));
                    Assert.Equal(2, Count("SELECT COUNT(*) FROM DevicesEmployees WHERE idEmployees = 'e2'"));
                    Assert.Equal(0, Count("SELECT COUNT(*) FROM EmployeesToDelete") + Count("SELECT COUNT(*) FROM EmployeesToReactivate"));
                }
            }
        }

        [Fact]
        public void UsersToProcessActivateOrRemoveCardOwnerOnZoneTerminals()
        {
            using (Terminal terminal = new Terminal())
            {
                TestDatabase.AddDevice("1", terminal.Port);
                // Zone A has device 1 and zone B has none, which the fourth request checks; code X
                // matches no zone.
                Sql("INSERT INTO AccessZones (idAccessZones, code) VALUES ('z1', 'A'), ('z2', 'B')");
                Sql("INSERT INTO AccessZonesDevices VALUES ('z1', '1')");
                Card(Employee(5, "Joana"), "111");
                Visitor(6, "Tiago", "222");
                // Each row holds card, zone code, activeOrDisable and the status expected after
                // processing. Card 111 belongs to employee 5, 222 to visitor 6, and 999 to nobody.
                string[,] requests =
                {
                    { "111", "A", "0", "Processado como funcionário!" },
                    { "222", "A", "1", "Processado como visitante!" },
                    { "999", "A", "0", "Não foi encontrado utilizador com o respetivo cartão!" },
                    { "111", "B", "1", "A zona de acesso não tem terminais associados!" },
                    { "111", "X", "1", "Não foi encontrada a zona de acesso com o respetivo código!" }
                };
                for (int i = 0; i < requests.GetLength(0); i++)
                    Sql("INSERT INTO UsersToProcess (idUsersToProcess, card, code, activeOrDisable) VALUES (@id, @card, @code, @active)",
                        "@id", "u" + i, "@card", requests[i, 0], "@code", requests[i, 1], "@active", Convert.ToInt32(requests[i, 2]));

                using (ManagerHost host = new ManagerHost())
                {
                    // Visitor 6 is placed on the terminal so that the disable request for card 222
                    // has a user to remove.
                    Device(host, "1").SetUserInfo(6, "Tiago", "", 0, true, "222", true, "", "", "");

                    // DeleteUsersFromDevices also works through the UsersToProcess rows.
                    host.Run(form => form.DeleteUsersFromDevices());

                    Assert.Equal("Joana", UserOn(host, "1", 5)["name"]);
                    Assert.Null(UserOn(host, "1", 6));
                    for (int i = 0; i < requests.GetLength(0); i++)
                        Assert.Equal(requests[i, 3], DataBase.Scalar("SELECT status FROM UsersToProcess WHERE idUsersToProcess = @id", "@id", "u" + i));
                    // No request is left to process afterwards.
                    Assert.Equal(0, new AccessLogic.AccessEntities.Employees().GetUsersToProcess().Rows.Count);
                }
            }
        }

        [Fact]
        public void SupremaSchedulePushesEveryEmployeeToSupremaTerminals()
        {
            using (Terminal suprema = new Terminal())
            using (Terminal other = new Terminal())
            {
                // Only device 1 has the timeTrackDevicesType that the schedule routine targets,
                // and device 2 must stay empty.
                TestDatabase.AddDevice("1", suprema.Port, timeTrackDevicesType: "Suprema");
                TestDatabase.AddDevice("2", other.Port);
                Card(Employee(1, "Paulo", "12"), "31");
                Employee(2, "Marta");

                using (ManagerHost host = new ManagerHost())
                {
                    host.Run(form => form.SupremaSchedule());

                    Assert.Equal("31", UserOn(host, "1", 1)["card"]);
                    Assert.Equal("Marta", UserOn(host, "1", 2)["name"]);
                    Assert.Equal(0, Device(host, "2").GetAllUserInfo(false, false, false).Rows.Count);
                }
            }
        }

        [Fact]
        public void SyncPOSUsersLeavesTheEmployeesWithTheirActiveCard()
        {
            // A stale POS user with number 99 is expected to be gone after the sync.
            Sql("INSERT INTO POSUsers (idEmployees, number, name) VALUES ('old', 99, 'Antigo')");
            string idEmployee = Employee(1, "Paulo");
            Card(idEmployee, "3", active: false);
            Card(idEmployee, "44");
            Employee(2, "Marta");

            using (ManagerHost host = new ManagerHost())
            {
                host.Run(form => form.SyncPOSUsers());
            }

            DataTable users = DataBase.Query("SELECT number, name, card FROM POSUsers ORDER BY number");
            // Joining a null or DBNull card gives an empty string, so "2 Marta " covers an
            // employee without cards. Employee 1 shows its active card 44, not the inactive 3.
            Assert.Equal(new[] { "1 Paulo 44", "2 Marta " }, users.Rows.Cast<DataRow>().Select(r => r["number"] + " " + r["name"] + " " + r["card"]));
        }
    }
}
