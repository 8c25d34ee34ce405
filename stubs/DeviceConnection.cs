// Stand-in for the vendor terminal SDKs. A terminal is anything listening on Ip:Port that speaks
// lines. It sends "verify <enroll> [verifyMode] [attState] [doorID] [eventType] [workCode]",
// "card <number>", "finger <hex>" and "ticket <number>"; it is sent "relay <n> open", "lcd <text>",
// "time <yyyy-MM-dd HH:mm:ss>" and "restart". Users, templates, faces, time zones, InBio data,
// configuration and the attendance log are kept in memory here and served back by the read calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SupremaServer;

namespace DeviceConnections
{
    public delegate void VerifyEventHandler(DeviceConnection sender, int enrollNumber, int verifyMode, int attState,
                                            int doorID, int eventType, string workCode, string cardNumber);

    public delegate void TicketEventHandler(DeviceConnection sender, string ticketNumber);

    public class DeviceConnection
    {
        public enum DevicesType
        {
            BIO_ENTRY_P, BIO_ENTRY_W, BIO_K20_AC, BIO_K20_H, BIO_K20_T, BIO_K40, BIO_K40_DS, BIO_KEYPAD,
            BIO_LITE2, BIO_SALLIS, Clock_TFT_Netwave, Clock_TFT_RS232, CMPro205, CR, Duplex, E200, F18, F7,
            F7OLD, INBIO4, INBIO8, Inbio5Slim, Inbio5Standard, Kiosk, MA500B, MA500S, Ml100, NBioEntryPlus,
            NBioEntryRPLus, NBioStation, NBioStationL, Nscan, NVS, ProxDuplex, ROM, SIG150,
            SupremaOutsideTechno, T10, UTK, VirdiAccuraOutsideTechno, ZK_C3, ZK_INBIO
        }

        public enum TimeTrackDevicesType
        {
            AmvTORNO, BIO_KEYPAD, Biostar2, CDR200, INBIO4, INBIO8, MA100_HID, MA300_STAND, MB10, MB160,
            MB360, MF, ROM, Suprema, SupremaBioEntry, SupremaBioEntryPlus, SupremaBioEntryW,
            SupremaBiostaion2, SupremaDStation, SupremaFacestation, SupremaXPass, SupremaXPass2,
            SupremaXPassSlim, SupremaXStation, TC_500, TimeTrack5Midi, TimeTrack8Midi, U16, VP, X990
        }

        public const string oidDevicesType = "e21409ee-7079-4eea-975b-3e8f7cbb84fb";
        public const string oidDevicesTypeAnviz = "3e16057e-8127-41f5-bf36-68511678067c";
        public const string oidDevicesTypeAnvizT50 = "f15f1d09-19b7-4536-9b3f-3ff3b6377c44";
        public const string oidDevicesTypeAnvizUSB = "c5ca345f-24d9-4779-abf0-5070045ffabb";
        public const string oidDevicesTypeGPRS = "b6f71ad6-5ec2-4d48-9000-5c33d2c1b344";
        public const string oidDevicesTypeIngecom = "5a4173e3-e12c-42fb-918f-4797715f0ac6";
        public const string oidDevicesTypeKimaldi = "cc80f1e8-555a-4009-bc5d-039b50f8cfc2";
        public const string oidDevicesTypeKimaldiBiomax2 = "c9fa1076-4953-4121-b5e5-0c13ec865196";
        public const string oidDevicesTypeMarkTraceNew = "efb77232-ba33-463b-8671-6e0caad40b24";
        public const string oidDevicesTypePromagUSB = "3bff2afa-cc42-4c1e-a485-cbbb8b91fc04";
        public const string oidDevicesTypeSuprema2 = "9bc63ae9-efbe-4261-976b-0650caa71cde";
        public const string oidDevicesTypeSupremaBioEntry = "e26502a7-ef50-42c9-af6f-d56c60f7bb57";
        public const string oidDevicesTypeSupremaBioEntryW = "52ee14e5-3de0-4dc7-b70e-27b0b88853a6";
        public const string oidDevicesTypeSupremaBiolite = "876984b2-c5da-4f25-8595-91cb95ff7780";
        public const string oidDevicesTypeSupremaBiostation = "afc394af-b289-4bd6-97c0-c59e42134196";
        public const string oidDevicesTypeSupremaBiostation2 = "c7dfc805-6116-4108-95ab-d6a10d118117";
        public const string oidDevicesTypeSupremaDStation = "851c91b9-5025-491d-9235-24ff114dc3b6";
        public const string oidDevicesTypeSupremaFacestation = "771d2c23-effa-45a5-9de0-1a2181ce8c75";
        public const string oidDevicesTypeSupremaUSB = "b7e351d0-f3b0-44a9-bfa4-9a7f1abcf465";
        public const string oidDevicesTypeSupremaXPass = "2b07218e-90a5-4d36-b87a-040b1ba76897";
        public const string oidDevicesTypeSupremaXPassSlim = "762f00dd-9ac5-4fb5-aed7-313d35679641";
        public const string oidDevicesTypeSupremaXStation = "ea5a5a69-4859-43e6-84e5-e88963105aa2";
        public const string oidDevicesTypeT53 = "007fe6f2-c017-47c8-ad34-827128f75e17";
        public const string oidDevicesTypeT58 = "15eb364a-2934-4364-bd16-fcfca7149e33";
        public const string oidDevicesTypeTA50 = "50c6b670-3da0-4ac0-93cc-3a6a97775449";
        public const string oidDevicesTypeTimeTrackMobile = "85d02a01-027a-46b4-95a8-3afa510017bc";
        public const string oidDevicesTypeZKBio = "9233b9c1-6263-429d-838f-8d05afa8a6d5";
        public const string oidDevicesTypeZKBioRFID = "fd097b81-53a6-4f76-ab5e-07ebbfe6d2b8";
        public const string oidDevicesTypeZKC3 = "2e534527-28e7-476b-b0de-29707674155c";
        public const string oidDevicesTypeZKiClock = "cd59c534-41c3-4e95-961a-eca857230a51";
        public const string oidDevicesTypeZKiFace = "f2f60eb1-5299-403c-a4b9-c65e8f47ef30";
        public const string oidDevicesTypeZKInbio = "68936e4d-ae4a-4bc7-9b0e-6603ed6cdd57";
        public const string oidDevicesTypeZKRFID = "a464cf6a-556b-444c-8ab9-757077c1c41a";
        public const string oidDevicesTypeZKUSBv10 = "773f3092-0b93-41db-9e60-c787bc455ac9";
        public const string oidDevicesTypeZKUSBv9 = "0f298ed5-b553-41ea-8c2f-2e6cd9bdabf4";
        public const string oidDevicesTypeZKWorkCode = "c7e99f62-aabb-4126-a5d9-a52c5897a124";

        private class User
        {
            public int Number;
            public string Name = "", Password = "", Card = "", Group = "", StartDate = "", EndDate = "", Face = "";
            public int Privilege, CustomId, Doors;
            public bool Enabled = true;
            public string TimeZone = "";
            public SortedDictionary<int, string> Fingers = new SortedDictionary<int, string>();
        }

        private const int WaitMilliseconds = 5000;

        private readonly object _lock = new object();
        private readonly Dictionary<int, User> _users = new Dictionary<int, User>();
        private readonly DataTable _log = NewTable("dwEnrollNumber", "dwVerifyMode", "dwInOUTMode", "dwWorkCode", "dwDate", "doorID", "tnaEvent", "eventType");
        private readonly Dictionary<string, string> _parameters = new Dictionary<string, string>();
        private readonly List<string> _events = new List<string>();
        private readonly List<string[]> _multiCards = new List<string[]>();
        private readonly Dictionary<string, List<string>> _inbioTables = new Dictionary<string, List<string>>();
        private string _configuration = "";
        private TimeSpan _clockOffset = TimeSpan.Zero;
        private TcpClient _client;
        private StreamWriter _writer;
        private bool _realTimeReads = true;
        private bool _userInputEnabled = true;
        private string _awaited, _answer;

        public SupremaServerConnection _supremaServer;

        public event VerifyEventHandler OnVerify;
        public event TicketEventHandler OnTicket;

        public string IdDevice { get; set; }
        public string Name { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
        public bool Enable { get; set; }
        public bool Connected { get; set; }
        public DevicesType DeviceType { get; set; }
        public TimeTrackDevicesType TimeTrackDeviceType { get; set; }
        public int MachineNumber { get; set; }
        public int SupremaMode { get; set; }
        public bool IsIntegrated { get; set; }
        public bool NeedCardConversion { get; set; }
        public bool NeedSentTwoCards { get; set; }
        public int NumberToAddTwoCards { get; set; }
        public bool IsTimeDevice { get; set; }
        public bool DeleteMovimentsAfterImport { get; set; }

        private static DataTable NewTable(params string[] columns)
        {
            DataTable table = new DataTable();
            foreach (string column in columns)
                table.Columns.Add(column, column == "dwDate" ? typeof(DateTime) : typeof(object));
            return table;
        }

        #region Connection and lines

        public void ConnectEthernet()
        {
            if (Connected)
                return;
            TcpClient client = new TcpClient();
            try
            {
                if (!client.ConnectAsync(Ip, Port).Wait(2000))
                {
                    client.Close();
                    return;
                }
            }
            catch (AggregateException)
            {
                client.Close();
                return;
            }
            lock (_lock)
            {
                _client = client;
                _writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                Connected = true;
            }
            StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            new Thread(() => ReadLines(client, reader)) { IsBackground = true }.Start();
        }

        public bool Disconnect()
        {
            lock (_lock)
            {
                bool wasConnected = Connected;
                Connected = false;
                if (_client != null)
                    _client.Close();
                _client = null;
                return wasConnected;
            }
        }

        public bool Restart()
        {
            bool sent = Send("restart");
            Disconnect();
            return sent;
        }

        private bool Send(string line)
        {
            lock (_lock)
            {
                if (!Connected)
                    return false;
                try
                {
                    _writer.WriteLine(line);
                    return true;
                }
                catch (IOException)
                {
                    Connected = false;
                    return false;
                }
            }
        }

        private void ReadLines(TcpClient client, StreamReader reader)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    Dispatch(line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            lock (_lock)
            {
                if (_client == client)
                    Connected = false;
            }
        }

        private void Dispatch(string[] words)
        {
            if (words.Length < 2)
                return;
            int[] numbers = words.Skip(1).Select(w => { int n; int.TryParse(w, out n); return n; }).ToArray();
            switch (words[0])
            {
                case "verify":
                    RecordRead(numbers[0], numbers.ElementAtOrDefault(1), numbers.ElementAtOrDefault(2), numbers.ElementAtOrDefault(3),
                               numbers.ElementAtOrDefault(4), words.ElementAtOrDefault(6) ?? "", "");
                    break;
                case "card":
                    if (!Answer("card", words[1]))
                    {
                        User holder;
                        lock (_lock)
                            holder = _users.Values.FirstOrDefault(u => u.Card == words[1]);
                        RecordRead(holder == null ? -1 : holder.Number, 4, 0, 0, 0, "", words[1]);
                    }
                    break;
                case "finger":
                    Answer("finger", words[1]);
                    break;
                case "ticket":
                    if (_realTimeReads && OnTicket != null)
                        OnTicket(this, words[1]);
                    break;
            }
        }

        private void RecordRead(int enrollNumber, int verifyMode, int attState, int doorID, int eventType, string workCode, string cardNumber)
        {
            if (!_userInputEnabled)
                return;
            if (enrollNumber != -1)
            {
                lock (_lock)
                    _log.Rows.Add(enrollNumber, verifyMode, attState, workCode, DateTime.Now + _clockOffset, doorID, 0, eventType);
            }
            if (_realTimeReads && OnVerify != null)
                OnVerify(this, enrollNumber, verifyMode, attState, doorID, eventType, workCode, cardNumber);
        }

        private bool Answer(string kind, string value)
        {
            lock (_lock)
            {
                if (_awaited != kind)
                    return false;
                _answer = value;
                _awaited = null;
                Monitor.PulseAll(_lock);
                return true;
            }
        }

        private string Await(string kind)
        {
            lock (_lock)
            {
                _awaited = kind;
                _answer = null;
                DateTime deadline = DateTime.Now.AddMilliseconds(WaitMilliseconds);
                while (_answer == null && DateTime.Now < deadline)
                    Monitor.Wait(_lock, deadline - DateTime.Now);
                _awaited = null;
                return _answer;
            }
        }

        public void StartRealTimeReads() { _realTimeReads = true; }
        public void StopRealTimeReads() { _realTimeReads = false; }
        public void InitSDK() { }
        public void EnableDevice(bool enable) { _userInputEnabled = enable; }
        public bool RefreshData() { return Connected; }
        public void WriteToLCD(int row, int col, string message) { Send("lcd " + message); }
        public bool OpenRelay(int relay) { return Send("relay " + relay + " open"); }

        public bool SetDeviceTime(DateTime time)
        {
            _clockOffset = time - DateTime.Now;
            return Send("time " + time.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        public string getDoorName() { return Name; }

        public string ReadCardWithReturn() { return Await("card") ?? ""; }

        public byte[] StartEnrollWithReturn(int enrollNumber, int fingerIndex)
        {
            string hex = Await("finger");
            if (hex == null)
                return null;
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        #endregion

        #region Users

        private User GetOrAddUser(int enrollNumber)
        {
            User user;
            if (!_users.TryGetValue(enrollNumber, out user))
                _users[enrollNumber] = user = new User { Number = enrollNumber };
            return user;
        }

        private bool Update(int enrollNumber, bool add, Action<User> change)
        {
            lock (_lock)
            {
                if (!Connected || (!add && !_users.ContainsKey(enrollNumber)))
                    return false;
                change(GetOrAddUser(enrollNumber));
                return true;
            }
        }

        public bool SetUserInfo(int enrollNumber, string name, string password, int privilege, bool enabled, string cardNumber,
                                bool hasAccess, string group, string startDate, string endDate)
        {
            return Update(enrollNumber, true, u =>
            {
                u.Name = name; u.Password = password; u.Privilege = privilege; u.Enabled = enabled && hasAccess;
                u.Card = cardNumber; u.Group = group; u.StartDate = startDate; u.EndDate = endDate;
            });
        }

        public bool SetCompleteUserInfo(int enrollNumber, string name, int password, bool enabled, int privilege, uint cardNumber,
                                        int fingerCount, byte[] fingerprints, int customId, int timeZone, byte[] extra)
        {
            return Update(enrollNumber, true, u =>
            {
                u.Name = name; u.Password = password < 0 ? "" : password.ToString(); u.Enabled = enabled; u.Privilege = privilege;
                u.Card = cardNumber == 0 ? "" : cardNumber.ToString(); u.CustomId = customId; u.TimeZone = timeZone.ToString();
                u.Fingers.Clear();
                int size = fingerCount == 0 ? 0 : fingerprints.Length / fingerCount;
                for (int i = 0; i < fingerCount; i++)
                    u.Fingers[i] = Convert.ToBase64String(fingerprints, i * size, size);
            });
        }

        public bool SetEnrollData(int enrollNumber, int fingerIndex, int flag, string template, int password)
        {
            return Update(enrollNumber, false, u => u.Fingers[fingerIndex] = template);
        }

        public bool SetEnrollData(int enrollNumber, int fingerIndex, int flag, string template, int password, byte[] templateBytes)
        {
            return SetEnrollData(enrollNumber, fingerIndex, flag, Convert.ToBase64String(templateBytes), password);
        }

        public void SetFace(int machineNumber, int enrollNumber, int faceIndex, string template, int length)
        {
            Update(enrollNumber, false, u => u.Face = template.Substring(0, length));
        }

        public bool SetUserTZ(int enrollNumber, ArrayList timeZones)
        {
            return Update(enrollNumber, false, u => u.TimeZone = string.Join(",", timeZones.ToArray()));
        }

        public bool SetUserAuthorize(string enrollNumber, string timeZone, int doors)
        {
            return Update(Convert.ToInt32(enrollNumber), false, u => { u.TimeZone = timeZone; u.Doors = doors; });
        }

        public bool DeleteEnrollData(int enrollNumber, int backupNumber)
        {
            lock (_lock)
                return Connected && _users.Remove(enrollNumber);
        }

        public bool ClearAdministrators()
        {
            lock (_lock)
            {
                foreach (User admin in _users.Values.Where(u => u.Privilege > 0).ToList())
                    _users.Remove(admin.Number);
                return Connected;
            }
        }

        public DataTable GetAllUserInfo(bool getFingerPrints, bool getFaces, bool getPalms)
        {
            return UserTable(getFingerPrints, getFaces, u => true);
        }

        public DataTable GetAllUserInfoInbioDoors(bool getFingerPrints, int doorsInBio)
        {
            return UserTable(getFingerPrints, false, u => (u.Doors & doorsInBio) != 0);
        }

        private DataTable UserTable(bool getFingerPrints, bool getFaces, Func<User, bool> filter)
        {
            DataTable users = NewTable("dwEnrollNumber", "name", "password", "privilege", "card", "customID", "enabled",
                                       "timeZone", "startDate", "endDate", "fingers", "faces");
            lock (_lock)
            {
                foreach (User u in _users.Values.Where(filter).OrderBy(u => u.Number))
                {
                    DataTable fingers = NewTable("fingerIndex", "template", "tmpLength");
                    DataTable faces = NewTable("faceIndex", "template", "tmpLength");
                    if (getFingerPrints)
                        foreach (KeyValuePair<int, string> finger in u.Fingers)
                            fingers.Rows.Add(finger.Key, finger.Value, finger.Value.Length);
                    if (getFaces && u.Face != "")
                        faces.Rows.Add(50, u.Face, u.Face.Length);
                    users.Rows.Add(u.Number, u.Name, u.Password, u.Privilege, u.Card, u.CustomId, u.Enabled,
                                   u.TimeZone, u.StartDate, u.EndDate, fingers, faces);
                }
            }
            return users;
        }

        #endregion

        #region Log, configuration and InBio

        public DataTable GetGeneralLogData(bool flag, DateTime start, DateTime end)
        {
            lock (_lock)
                return _log.Copy();
        }

        public void ClearLog(bool flag, DateTime start, DateTime end)
        {
            lock (_lock)
                _log.Rows.Clear();
        }

        public string ReadSystemInfo()
        {
            lock (_lock)
                return string.Format("name={0};users={1};fingers={2};faces={3};logs={4};clock={5:yyyy-MM-dd HH:mm:ss}", Name, _users.Count,
                                     _users.Values.Sum(u => u.Fingers.Count), _users.Values.Count(u => u.Face != ""), _log.Rows.Count,
                                     DateTime.Now + _clockOffset);
        }

        public string ReadConfig()
        {
            lock (_lock)
                return _configuration + string.Concat(_parameters.Select(p => ";" + p.Key + "=" + p.Value)) +
                       ";events=" + string.Join(",", _events) + ";multicards=" + string.Join(",", _multiCards.Select(m => string.Join("/", m)));
        }

        public bool SetConfigurations(bool configurations, bool audioFeedback, bool relayFeedback, string proxIdKey,
                                      string combinedKey, string prompt, string alertCode, string autoEnrollTimeInSecs)
        {
            _configuration = string.Format("configurations={0};audioFeedback={1};relayFeedback={2};proxIdKey={3};combinedKey={4};prompt={5};alertCode={6};autoEnrollTimeInSecs={7}",
                                           configurations, audioFeedback, relayFeedback, proxIdKey, combinedKey, prompt, alertCode, autoEnrollTimeInSecs);
            return Connected;
        }

        public bool setInbioParameters(string value)
        {
            string[] pair = value.Split(new[] { '=' }, 2);
            lock (_lock)
                _parameters[pair[0]] = pair.Length > 1 ? pair[1] : "";
            return Connected;
        }

        public bool setInbioEvents(string value)
        {
            lock (_lock)
                _events.Add(value);
            return Connected;
        }

        public bool deleteInbioEvents(string value)
        {
            lock (_lock)
                return _events.RemoveAll(e => value == "" || e == value) > 0 && Connected;
        }

        public void setInbioMultiCard(string index, string door, string group, string card, string funKey, string lockSetting, string verifyType)
        {
            lock (_lock)
                _multiCards.Add(new[] { index, door, group, card, funKey, lockSetting, verifyType });
        }

        public void deleteInbioMultiCard(string index, string group)
        {
            lock (_lock)
                _multiCards.RemoveAll(m => (index == "" || m[0] == index) && m[2] == group);
        }

        /// <summary>type 1 sets the data lines into tableName, 2 reads the lines containing filter, 3 deletes them.</summary>
        public bool InbioData(int type, string tableName, string data, string filter, string options, ref string strResult)
        {
            lock (_lock)
            {
                if (!_inbioTables.ContainsKey(tableName))
                    _inbioTables[tableName] = new List<string>();
                List<string> table = _inbioTables[tableName];
                if (type == 1)
                    table.AddRange(data.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries));
                else if (type == 2)
                    strResult = string.Join("\r\n", table.Where(l => l.Contains(filter)));
                else if (type == 3)
                    table.RemoveAll(l => l.Contains(filter));
                else
                    return false;
                return Connected;
            }
        }

        #endregion
    }
}
