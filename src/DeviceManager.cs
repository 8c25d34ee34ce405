/*
 * Runs the terminals of the access control service. The constructor loads every device with its
 * doors, attaches handlers to each DeviceConnection's verify and ticket events, connects the
 * enabled devices and opens one PanelConnection per distinct panel device. A verify event goes
 * through ProcessNewMoviment, which picks the employee or visitor branch, records the movement,
 * and may ask AccessTrack.Devs to pulse the grant or deny relay. It then broadcasts an
 * OnlineMoviments_SC message over TCP and resets the terminal's LCD; ticket events take a shorter
 * route through ProcessExternalMoviment. The Hashtables keyed by device id are filled in the
 * constructor and read by every handler and public method.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;

using AccessLogic;
using AccessLogic.AccessEntities;
using AccessLogic.AccessDevices;
using AccessLogic.AccessCore;
using DeviceConnections;

using AccessTrackControlManager;
using AccessTrackControlManager.AccessCore;

using TCP_Messages.ServerToClientMessages;
using System.Configuration;
using KimaldiKeyboardManager;

using System.Windows.Forms;
using log4net;
using System.Timers;

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        /// <summary>
        /// Shared context: supplies the device table (Devs), the parameters (Param) and the logger
        /// that every method here uses.
        /// </summary>
        private AccessTrack _acTrack;
        /// <summary>
        /// Maps a device id string to its DeviceConnection; it is the same table as
        /// AccessTrack.Devs.AllDevices, taken right after LoadDevices.
        /// </summary>
        private Hashtable _deviceList;
        /// <summary>
        /// Maps the id of each Kimaldi device to a KeyboardManager, whose DefaultLCDMessage is
        /// written back to the LCD after each movement; other devices fall back to an empty
        /// message.
        /// </summary>
        private Hashtable _devicesKeyManagers = new Hashtable();
        /// <summary>
        /// Per device id, a Hashtable of digital input states; TryPlaySirene reads it by sensor
        /// number and converts the value with Convert.ToBoolean.
        /// </summary>
        private Dictionary<string, Hashtable> _deviceDigitalInputs = new Dictionary<string, Hashtable>();
        /// <summary>
        /// Per device id, the Hashtable returned by Doors.LoadDeviceDoors; the verify handler looks
        /// a door up in it by the doorID the terminal sends.
        /// </summary>
        private Hashtable _deviceDoors = new Hashtable();
        /// <summary>
        /// Per device id, the current Doors.DoorMovType; each one starts as Entry, and
        /// SetCurrentMovType only changes ids that were added here.
        /// </summary>
        private Hashtable _currentMovimentDevice = new Hashtable();
        /// <summary>
        /// Time of the last call to RegisterProcessedVisitorMoviment; starts at DateTime.MinValue,
        /// so the first comparison with it is against the earliest date.
        /// </summary>
        private DateTime _lastBioMaxLastVisitorProcess = DateTime.MinValue;
        /// <summary>
        /// Holds the TCP message manager for this class.
        /// </summary>
        private TCP_MessagesManager _TCP_Manager;
        /// <summary>
        /// Filled by BuildPairsSensors as the constructor's last step.
        /// </summary>
        private Hashtable _pairsSensors;
        /// <summary>
        /// Maps a panel's IdDevices to its PanelConnection; UpdatePanelsText looks a panel up here,
        /// and a missing entry only logs a warning.
        /// </summary>
        private Hashtable _panelConnections = new Hashtable();
        /// <summary>
        /// Static, so one Suprema server connection is shared by every DeviceManager in the
        /// process, not only by this instance.
        /// </summary>
        private static SupremaServer.SupremaServerConnection _supremaServer;

        /// <summary>
        /// Reloads the devices from the database, with their doors, and connects every enabled one.
        /// </summary>
        public DeviceManager(AccessTrack acTrack)
        {
            // LoadDevices must run before AllDevices and DtDevices are read, because both come
            // from that load.
            _acTrack = acTrack;
            _acTrack.Devs.LoadDevices();
            _deviceList = _acTrack.Devs.AllDevices;

            // Every row of DtDevices is expected to have a DeviceConnection under the same id in
            // AllDevices, because the cast result is used without a null check.
            foreach (DataRow row in _acTrack.Devs.DtDevices.Rows)
            {
                string idDevice = row["idDevices"].ToString();
                DeviceConnection device = (DeviceConnection)_deviceList[idDevice];

                // All three per-device tables get an entry for every device, enabled or not, so
                // later lookups by id find one.
                _deviceDoors[idDevice] = Doors.LoadDeviceDoors(idDevice);
                _currentMovimentDevice[idDevice] = Doors.DoorMovType.Entry;
                _deviceDigitalInputs[idDevice] = new Hashtable();
                // The handlers are attached before ConnectEthernet, so the device already has them
                // when it connects.
                device.OnVerify += device_OnVerifyUser;
                device.OnTicket += device_OnTicket;

                // Only rows whose type equals the Kimaldi type id get a KeyboardManager, built
                // with that row's lcdMessage as the default LCD text.
                if (row["type"].ToString() == DeviceConnection.oidDevicesTypeKimaldi)
                {
                    _devicesKeyManagers[idDevice] = new KeyboardManager { DefaultLCDMessage = row["lcdMessage"].ToString() };
                }

                // One Suprema server for the whole program: the terminals in server mode connect to it.
                if (device.SupremaMode == 1)
                {
                    // Created lazily by the first device in server mode; later devices, and later
                    // DeviceManager instances, reuse the same static connection.
                    if (_supremaServer == null)
                    {
                        // The port comes from the supremaServerPort app setting through
                        // Convert.ToInt32.
                        _supremaServer = new SupremaServer.SupremaServerConnection(Convert.ToInt32(ConfigurationManager.AppSettings["supremaServerPort"]));
                    }
                    device._supremaServer = _supremaServer;
                }

                // Disabled devices are kept in every table but are not connected; CheckDevices and
                // ConnectDevice skip them as well.
                if (device.Enable)
                {
                    device.ConnectEthernet();
                    // Logs the result of the attempt, so a device that failed to connect is still
                    // reported, as "not connected".
                    _acTrack.AccessLogger.Info(string.Format("Device {0} ({1}:{2}) {3}", device.Name, device.Ip, device.Port,
                                                             device.Connected ? "connected" : "not connected"));
                }
            }

            // Several panels can share one device; the ContainsKey check below keeps a single
            // PanelConnection for each device id.
            foreach (ParkingLotsPanels panel in new ParkingLotsPanels().DB_GetDistinctPanelDevices())
            {
                DeviceConnection panelDevice = (DeviceConnection)_deviceList[panel.IdDevices];
                // A panel whose device id is not in the device list is skipped.
                if (panelDevice == null || _panelConnections.ContainsKey(panel.IdDevices))
                {
                    continue;
                }
                // The panel connection uses the IP and port stored for the device, not values from
                // the panel row.
                PanelDeviceConnection.PanelConnection panelConnection = new PanelDeviceConnection.PanelConnection(panelDevice.Ip, panelDevice.Port);
                panelConnection.OnConnect += panel_OnConnect;
                panelConnection.OnDisconnect += panel_OnDisconnect;
                panelConnection.OnError += panel_OnError;
                // Stored before Connect, so the connection is in the table even if the connect
                // attempt fails.
                _panelConnections[panel.IdDevices] = panelConnection;
                panelConnection.Connect();
            }

            // Runs once, after every device and panel has been set up.
            BuildPairsSensors();
        }

        /// <summary>
        /// A person verified at a terminal (or a card no stored user holds: enroll number -1).
        /// </summary>
        private void device_OnVerifyUser(DeviceConnection device, int enrollNumber, int verifyMode, int attState, int doorID,
                                         int eventType, string workCode, string cardNumber)
        {
            try
            {
                // Throws if the device id has no doors entry; the catch below logs the error and
                // no movement is processed.
                Hashtable doors = (Hashtable)_deviceDoors[device.IdDevice];
                // Takes the door by the doorID reported by the terminal; when the device has no
                // door under that id, it falls back to the first door of the device.
                Doors accessDoor = doors.ContainsKey(doorID) ? (Doors)doors[doorID] : GetFirstDeviceDoor(device.IdDevice);
                // The device id is passed both as idDevice and as commonIdDevice, and tnaEvent is
                // 0. A device with no doors gives accessDoneByDoor false, which skips the door
                // sound step.
                ProcessNewMoviment(attState, enrollNumber, device.IdDevice, device.Ip, DateTime.Now, device.Name, verifyMode, accessDoor,
                                   doors.Count > 0, new CardRequisition { CardNumber = cardNumber }, _deviceDigitalInputs[device.IdDevice],
                                   device.IdDevice, doorID, 0, eventType, workCode);
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so a failed movement never reaches the
                // code that raised the device event.
                _acTrack.AccessLogger.Error("device_OnVerifyUser error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// An external ticket read at a terminal: valid when it is one of today's printed visitor tickets.
        /// </summary>
        private void device_OnTicket(DeviceConnection device, string ticketNumber)
        {
            try
            {
                // Only used for its Count, which gives accessDoneByDoor; ticket movements always
                // use the first door of the device.
                Hashtable doors = (Hashtable)_deviceDoors[device.IdDevice];
                // The ticket is valid only when Visitors finds it among today's printed tickets;
                // that result becomes the initial grant decision.
                bool validTicket = new Visitors().IsTodayPrintedTicket(ticketNumber);
                ProcessExternalMoviment(validTicket, ticketNumber, device.IdDevice, device.Ip, DateTime.Now, device.Name, 0,
                                        GetFirstDeviceDoor(device.IdDevice), doors.Count > 0, new CardRequisition { CardNumber = ticketNumber },
                                        _deviceDigitalInputs[device.IdDevice], device.IdDevice);
            }
            catch (Exception ex)
            {
                // As in the verify handler, the error is logged and swallowed.
                _acTrack.AccessLogger.Error("device_OnTicket error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns the live Hashtable itself, so changes made by callers affect this manager.
        /// </summary>
        public Hashtable DeviceList
        {
            get { return _deviceList; }
        }

        /// <summary>
        /// Only devices that are connected are touched; each gets its last-communication time
        /// stored before it is disconnected.
        /// </summary>
        public void DisconnectAllDevices()
        {
            foreach (DeviceConnection device in _deviceList.Values)
            {
                if (device.Connected)
                {
                    UpdateDeviceLastCommunication(device.IdDevice);
                    device.Disconnect();
                }
            }
        }

        public void SetDeviceTime(string idDevice)
        {
            // The id must be in the list; the value is cast and used without a null check.
            DeviceConnection dc = (DeviceConnection)_deviceList[idDevice];
            // A device that is not connected is silently skipped, with nothing logged.
            if (dc.Connected)
            {
                UpdateDeviceLastCommunication(idDevice);
                // The terminal clock is set to this server's local DateTime.Now, and the device's
                // result is written to the debug log.
                _acTrack.AccessLogger.Debug(string.Format("SetDeviceTime {0}: {1}", dc.Name, dc.SetDeviceTime(DateTime.Now)));
            }
        }

        /// <summary>
        /// Connects an enabled terminal; force drops a connection that is open and makes it again.
        /// Returns "" when the terminal is connected, else the reason.
        /// </summary>
        public string ConnectDevice(string idDevice, bool force)
        {
            // The checks run in this order: unknown id, then disabled device, then failed
            // connection. The first that matches decides the message returned.
            if (!_deviceList.ContainsKey(idDevice))
            {
                return "O terminal não foi encontrado na listagem";
            }
            DeviceConnection dc = (DeviceConnection)_deviceList[idDevice];
            if (!dc.Enable)
            {
                return "O terminal não se encontra ativo";
            }
            // Without force, a connected device still goes through ConnectEthernet; with force it
            // is disconnected first, so the connection is made again.
            if (force && dc.Connected)
            {
                dc.Disconnect();
            }
            dc.ConnectEthernet();
            // Success is judged only by the Connected flag after ConnectEthernet, not by anything
            // the connect call returns.
            if (!dc.Connected)
            {
                return "Não foi possível conectar ao terminal";
            }
            // The last-communication time is only stored when the device ends up connected.
            UpdateDeviceLastCommunication(idDevice);
            return "";
        }

        public bool DelLog(string idDevice, out string message)
        {
            // Starts empty and stays empty on success; on failure it carries the Portuguese reason
            // shown to the user.
            message = "";
            if (!_deviceList.ContainsKey(idDevice))
            {
                message = "O terminal não foi encontrado na listagem";
                return false;
            }
            DeviceConnection dc = (DeviceConnection)_deviceList[idDevice];
            // Unlike ConnectDevice, this does not try to connect; a device that is not connected
            // simply fails.
            if (!dc.Connected)
            {
                message = "O terminal não se encontra conectado";
                return false;
            }
            UpdateDeviceLastCommunication(idDevice);
            // Passes false and the current time twice to ClearLog, and returns true without
            // checking what the device did with the request.
            dc.ClearLog(false, DateTime.Now, DateTime.Now);
            return true;
        }

        /// <summary>
        /// Writes a multi-card entry (number, privilege as the door, user number as the group, card)
        /// to an InBio terminal.
        /// </summary>
        public bool AddInbioMultiCard(string idDevice, string number, string userNumber, string funKey, string lockSetting,
                                      string privilege, string verifyType, string cardID, out string message)
        {
            message = "";
            if (!_deviceList.ContainsKey(idDevice))
            {
                message = "O terminal não foi encontrado na listagem";
                return false;
            }
            DeviceConnection dc = (DeviceConnection)_deviceList[idDevice];
            // Only INBIO8 and INBIO4 devices are accepted; the type is checked before the
            // connection.
            if (dc.DeviceType != DeviceConnection.DevicesType.INBIO8 && dc.DeviceType != DeviceConnection.DevicesType.INBIO4)
            {
                message = "O terminal não é do tipo inbio/c3";
                return false;
            }
            if (!dc.Connected)
            {
                message = "O terminal não se encontra conectado";
                return false;
            }
            UpdateDeviceLastCommunication(idDevice);
            // The arguments are reordered for setInbioMultiCard: privilege comes before
            // userNumber, then cardID, funKey, lockSetting and verifyType.
            dc.setInbioMultiCard(number, privilege, userNumber, cardID, funKey, lockSetting, verifyType);
            return true;
        }

        /// <summary>
        /// Reconnects the enabled terminals that dropped and records whether each terminal is connected.
        /// </summary>
        public void CheckDevices()
        {
            // Runs over every device, including disabled ones, so each device's stored connected
            // state is rewritten on each pass.
            foreach (DeviceConnection device in _deviceList.Values)
            {
                // Only enabled devices that dropped are reconnected; a connected device is not
                // touched.
                if (device.Enable && !device.Connected)
                {
                    device.ConnectEthernet();
                    _acTrack.AccessLogger.Info(string.Format("CheckDevices: {0} reconnected: {1}", device.Name, device.Connected));
                }
                if (device.Connected)
                {
                    // The last-communication time changes only for devices that are connected
                    // after the reconnect attempt.
                    UpdateDeviceLastCommunication(device.IdDevice);
                }
                // Disabled devices, which are never connected here, get false written unless they
                // are already connected.
                _acTrack.Devs.UpdateConnected(device.IdDevice, device.Connected);
            }
        }

        /// <summary>
        /// Stores how many people are inside the zone (every zone of the device when the zone id is "")
        /// and warns when a zone is at its capacity.
        /// </summary>
        public void CheckAccessZoneCapacity(string idDevice, string idAccessZones)
        {
            // With an empty zone id, GetAccessZones gives every zone of the device; the verify
            // path calls it this way after a granted movement.
            Zones zones = new Zones();
            foreach (DataRow zone in zones.GetAccessZones(idDevice, idAccessZones).Rows)
            {
                // UpdateOccupation both stores and returns the zone's current head count.
                int occupation = zones.UpdateOccupation(zone["idAccessZones"].ToString());
                int capacity = Convert.ToInt32(zone["capacity"]);
                // Capacity 0 or less means no limit. With capacity 20, occupation 20 or more logs
                // a warning; the check only logs and never blocks access.
                if (capacity > 0 && occupation >= capacity)
                {
                    _acTrack.AccessLogger.Warn(string.Format("Access zone {0} at capacity: {1} of {2}", zone["code"], occupation, capacity));
                }
            }
        }

        private void UpdateDeviceLastCommunication(string idDevice)
        {
            // Writes through a new Devices object, not through AccessTrack.Devs.
            new Devices().UpdateLastCommunication(idDevice);
        }

        /// <summary>"-1" shows the lot's free places; any other text is shown as it is.</summary>
        private void UpdatePanelsText(string idDevices, string text, ParkingLots parkingLot)
        {
            PanelDeviceConnection.PanelConnection panel = (PanelDeviceConnection.PanelConnection)_panelConnections[idDevices];
            if (panel == null)
            {
                _acTrack.AccessLogger.Warn("UpdatePanelsText: no panel connection for device " + idDevices);
                return;
            }
            // For "-1" the panel shows MaxCapacity minus ActualOcupation: a lot with 100 places
            // and 37 taken shows "63". Any other text is sent unchanged.
            panel.ShowText(text == "-1" ? (parkingLot.MaxCapacity - parkingLot.ActualOcupation).ToString() : text);
        }

        /// <summary>
        /// Sends one employee's time zone (the number the terminals know it by) to one device. False
        /// when the device is not connected, the employee or the time zone is unknown, or the
        /// terminal refuses it.
        /// </summary>
        private bool SetUserScheduleInDevice(string idTimeZone, string idEmployee, string idDevice)
        {
            // The employee and time zone are loaded from the database before the device check, so
            // those reads happen even when the device is missing or offline.
            DeviceConnection device = (DeviceConnection)_deviceList[idDevice];
            DataTable dtEmployee = new Employees().GetEmployee(idEmployee, false);
            AccessTimeZone timeZone = new AccessTimeZone();
            timeZone.LoadAccessTimeZone(idTimeZone);
            // A time zone whose NumberTimeZones is 0 counts as unknown; every failure case logs
            // the same debug line and returns false.
            if (device == null || !device.Connected || dtEmployee.Rows.Count == 0 || timeZone.NumberTimeZones == 0)
            {
                _acTrack.AccessLogger.Debug(string.Format("SetUserScheduleInDevice: time zone {0} of employee {1} not sent to device {2}", idTimeZone, idEmployee, idDevice));
                return false;
            }
            UpdateDeviceLastCommunication(idDevice);
            // The terminal identifies the employee by the "number" column of the first row, and
            // gets a one-item list holding the time zone's number.
            return device.SetUserTZ(Convert.ToInt32(dtEmployee.Rows[0]["number"]), new ArrayList { timeZone.NumberTimeZones });
        }

        /// <summary>
        /// Records a movement without deciding: the type the terminal reported, else granted.
        /// </summary>
        private void RegisterEmployeeMoviment(Employees objEmp, int enrollNumber, DateTime movimentDate, string idDevice, Doors accessDoor,
                                              int verifyMethod, int doorID, int eventType, string workCode)
        {
            // MovimentType "-1" means the terminal reported no type; ProcessNewMoviment sets "-1"
            // and outside devices then overwrite it from the event code. For example, an event
            // code outside the denied list stores a granted movement.
            objEmp.EmpMoviments = new EmployeeMoviments(objEmp.IdEmployees, movimentDate.Day, movimentDate.Month, movimentDate.Year, movimentDate,
                                                        accessDoor.MovimentType != "-1" ? accessDoor.MovimentType : Parameters.oidMovimentsTypeAccessGranted,
                                                        verifyMethod.ToString(), workCode, false, "", accessDoor, Moviments.GetDoorDirection(accessDoor),
                                                        doorID, true, false, eventType, idDevice);
            // The movement is written to the database as built; no access rule is checked on this
            // path.
            objEmp.EmpMoviments.AddMoveDB();
        }

        private void RegisterVisitorMoviment(Visitors objVis, DateTime movimentDate, int enrollNumber, string idDevice, Doors accessDoor,
                                             int verifyMethod, string cardNumber, int doorID)
        {
            // Loads the visitor by enroll number first, so IdVisitors is set before it is copied
            // into the movement below.
            objVis.LoadVisitorData(enrollNumber);
            // As for employees, a "-1" door moviment type becomes access granted, and the
            // direction comes from the door.
            objVis.VisitorMovs = new VisitorMoviments
            {
                IdVisitor = objVis.IdVisitors,
                Number = enrollNumber,
                MovimentDate = movimentDate,
                MovimentType = accessDoor.MovimentType != "-1" ? accessDoor.MovimentType : Parameters.oidMovimentsTypeAccessGranted,
                MovimentsDirectionType = Moviments.GetDoorDirection(accessDoor),
                IdDevice = idDevice,
                IdDoor = accessDoor.IdDoor
            };
            // Written straight to the database, with no access decision on this path.
            objVis.VisitorMovs.AddMoveDB();
        }

        private void RegisterProcessedEmployeeMoviment(out TCP_Messages.ServerToClientMessages.OnlineMoviments_SC message, int enrollNumber,
                                                       DateTime movimentDate, string idDevice, int verifyMethod, Doors accessDoor,
                                                       bool accessDoneByDoor, Employees objEmp, DeviceConnection objDevice, string deviceName,
                                                       bool mustOpenCloseDoor, bool mustCheckAccessSchedules, string commonIdDevice,
                                                       bool playSirene, SirenePlayer sirenePlay, int doorID, int tnaEvent, int eventType,
                                                       int attState, string workCode)
        {
            _acTrack.AccessLogger.Debug("RegisterProcessedEmployeeMoviment");
            // Access starts as granted and can only be turned to denied, first by the parking lot
            // check and then by HasEmployeeAccess.
            bool accessGranted = true;

            if (Devices.IsParkingLotControler(_acTrack.Devs.DtDevices, idDevice))
            {
                ParkingLots parkingLot = new ParkingLots();
                parkingLot.LoadParkingLotsDataByDevice(idDevice);

                // The comparison is strict: a lot with 50 places and 50 taken still lets the
                // person through, and only 51 or more denies.
                if (parkingLot.ActualOcupation > parkingLot.MaxCapacity)
                {
                    _acTrack.AccessLogger.Debug("Parking Lot actual ocupation " + parkingLot.ActualOcupation + " > " + parkingLot.MaxCapacity);
                    accessGranted = false;
                }
            }

            if (accessGranted)
            {
                // Skipped when the lot already denied, so a full lot never reaches the schedule,
                // holiday or anti-passback rules inside HasEmployeeAccess.
                accessGranted = objEmp.HasEmployeeAccess(enrollNumber, idDevice, movimentDate, verifyMethod, accessDoor, _acTrack.Param.AllowAccessOnHolidays,
                                                         accessDoneByDoor, _acTrack.Param.ToleranceEntry, _acTrack.Param.ToleranceOut,
                                                         mustCheckAccessSchedules, _acTrack.Param.IsAntiPassback, doorID, eventType, workCode);
            }

            // The siren is only tried for a granted exit through a door of a parking lot
            // controller when the ParkingLotManager parameter is on.
            if (accessDoor.DoorMovimentType == Parameters.oidDoorMovimentTypeExit && _acTrack.Param.ParkingLotManager && Devices.IsParkingLotControler(_acTrack.Devs.DtDevices, idDevice) && accessGranted)
            {
                TryPlaySirene(idDevice, _deviceDigitalInputs[idDevice]);
            }

            // When false, the relays are left alone and only the movement and message are
            // produced; the clock and terminal paths that do not process movements pass false.
            if (mustOpenCloseDoor)
            {
                if (accessGranted)
                {
                    // A grant pulses the door's RelayNumber; a denial pulses RelayDenyNumber,
                    // which can be a different relay.
                    _acTrack.Devs.GrantAccess(idDevice, objDevice, accessDoor.RelayNumber, Devices.IsManualClosing(_acTrack.Devs.DtDevices, idDevice), -1);
                }
                else
                {
                    _acTrack.Devs.DenyAccess(idDevice, objDevice, accessDoor.RelayDenyNumber);
                }
            }

            // The type, direction and info come from objEmp.EmpMoviments as it stands after
            // HasEmployeeAccess, not from the local accessGranted flag.
            message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(movimentDate.ToString("yyyy-MM-dd HH:mm:ss"),
                                                                                 enrollNumber.ToString(),
                                                                                 objEmp.Name,
                                                                                 Moviments.GetMovimentTypeStr(objEmp.EmpMoviments.MovimentType),
                                                                                 deviceName,
                                                                                 accessDoor.DoorName,
                                                                                 Moviments.GetMovimentDirectionStr(objEmp.EmpMoviments.MovimentsDirectionType),
                                                                                 objEmp.EmpMoviments.InfoString,
                                                                                 objEmp.EmpMoviments.MovimentType,
                                                                                 accessDoor.IdDoor);
        }

        /// <summary>
        /// Plays the emergency door sound, unless the emergency sensor input shows the siren on already.
        /// </summary>
        private void TryPlaySirene(string idDevice, Hashtable digitalInput)
        {
            // GetEmergencyDoorSensor gives the digital input number to check in this device's
            // table.
            int sensor = GetEmergencyDoorSensor();
            // A missing key counts as off, so the sound plays; only a stored value that converts
            // to true skips it.
            if (digitalInput.ContainsKey(sensor) && Convert.ToBoolean(digitalInput[sensor]))
            {
                _acTrack.AccessLogger.Debug("Sirene already playing on device " + idDevice);
                return;
            }
            // Plays on a new SirenePlayer, not on the sirenePlay object the callers pass around.
            new SirenePlayer().Play(GetEmergencyDoorSound());
        }

        #region Private Methods

        /// <summary>
        /// Process new moviment
        /// </summary>
        /// <param name="attState">Att state</param>
        /// <param name="enrollNumber">Enroll number</param>
        /// <param name="idDevice">Id device</param>
        /// <param name="movimentDate">Moviment date</param>
        /// <param name="deviceName">Device name</param>
        /// <param name="verifyMethod">Verify method</param>
        private void ProcessNewMoviment(int attState, int enrollNumber, string idDevice, string ipAdress, DateTime movimentDate,
                                        string deviceName, int verifyMethod, Doors accessDoor, bool accessDoneByDoor, 
                                        CardRequisition cardReq, Hashtable digitalInput, string commonIdDevice, int doorID,
                                        int tnaEvent, int eventType, string workCode)
        {
            // The logged number is the raw device number, before any Lanvotix conversion.
            _acTrack.AccessLogger.Debug("device_OnVerifyUser - " + deviceName + ": " + enrollNumber + "|" + movimentDate.ToString("yyyy-MM-dd HH:mm:ss"));
            TCP_Messages.ServerToClientMessages.OnlineMoviments_SC onlyMovimentMessage = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC();
            Employees objEmp = new Employees();
            Visitors objVis = new Visitors();

            DeviceConnection objDevice = (DeviceConnection)_deviceList[commonIdDevice];
            // Worked out from the raw device number, before any Lanvotix conversion. Every later
            // employee/visitor branch uses this value.
            bool isVisitor = objVis.IsVisitor(enrollNumber);
            bool validAntiPassbackTicket = false;

            SirenePlayer sirenePlay = new SirenePlayer();

            // Converts only numbers that are not visitors, so visitor numbers reach
            // LoadVisitorData unchanged.
            if (_acTrack.Param.LanvotixConverter && !objVis.IsVisitor(enrollNumber))
            {
                enrollNumber = CommonMethods.ConvertDeviceToLanvotixNumber(enrollNumber);
            }

            //Load employee data
            objEmp.LoadEmployeeData(enrollNumber);

            string defaultLCDMessage = String.Empty;
            // Terminals without a keyboard manager get an empty string written to the LCD at the
            // end.
            if (_devicesKeyManagers != null && _devicesKeyManagers.ContainsKey(commonIdDevice))
            {
                defaultLCDMessage = ((KeyboardManager)_devicesKeyManagers[commonIdDevice]).DefaultLCDMessage;
            }

            // Always true here; it is passed on as mustCheckAccessSchedules, so the schedule rules
            // are always checked.
            bool empExists = true;

            // Tested after any conversion: -1 is what the terminal sends for a card no stored user
            // holds, and it is denied without looking up a person.
            if (enrollNumber == -1)
            {
                _acTrack.AccessLogger.Warn("HasEmployeeAccess : Employee nr -1 dont exist! ");
                // The deny relay is pulsed at once, whether or not the device processes movements
                // itself.
                _acTrack.Devs.DenyAccess(idDevice, objDevice, accessDoor.RelayDenyNumber);

                // For these two terminal types the door name is asked from the device; every other
                // type uses the name stored with the door.
                if (objDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.AmvTORNO ||
                    objDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.CDR200)
                {
                    string doorName = "";
                    try
                    {
                        doorName = objDevice.getDoorName();
                    }
                    catch (Exception e1)
                    {
                        // A failed read is only logged, and the message then carries an empty door
                        // name.
                        _acTrack.AccessLogger.Warn("HasEmployeeAccess : First - objDevice.getDoorName() Error! " + e1.Message);
                    }

                    // The direction comes from the door's DoorMovimentType, since no movement
                    // object exists for an unknown person.
                    onlyMovimentMessage = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(movimentDate.ToString("yyyy-MM-dd HH:mm:ss"),
                                                                                                     enrollNumber.ToString(),
                                                                                                     "Anónimo",
                                                                                                     Parameters.oidMovimentsTypeAccessDenied,
                                                                                                     deviceName, 
                                                                                                     doorName,
                                                                                                     Moviments.GetMovimentDirectionStr(accessDoor.DoorMovimentType),
                                                                                                     Moviments.GetMovInfoString(Moviments.MovInfoString.EmployeeNotExists),
                                                                                                     Parameters.oidMovimentsTypeAccessDenied.ToString(),
                                                                                                     accessDoor.IdDoor);
                }
                else
                {
                    onlyMovimentMessage = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(movimentDate.ToString("yyyy-MM-dd HH:mm:ss"),
                                                                                                     enrollNumber.ToString(),
                                                                                                     "Anónimo",
                                                                                                     Parameters.oidMovimentsTypeAccessDenied,
                                                                                                     deviceName, 
                                                                                                     accessDoor.DoorName,
                                                                                                     Moviments.GetMovimentDirectionStr(accessDoor.DoorMovimentType),
                                                                                                     Moviments.GetMovInfoString(Moviments.MovInfoString.EmployeeNotExists),
                                                                                                     Parameters.oidMovimentsTypeAccessDenied.ToString(),
                                                                                                     accessDoor.IdDoor);
                }

                // The LCD is reset before the broadcast, the reverse of the order used for known
                // users.
                objDevice.WriteToLCD(0, 0, defaultLCDMessage);
                broadcastTCPMessage(onlyMovimentMessage.GetByteListFromObject());
            }
            else
            {
                _acTrack.AccessLogger.Debug("User exists!");

                // Resets the door's type to "-1" on each movement, so a type set by an earlier
                // event does not carry over. Only outside devices overwrite it below.
                accessDoor.MovimentType = "-1";

                // Outside Techno devices report entry or exit and the outcome themselves; the door
                // object is changed to match before the movement is recorded.
                if (objDevice.DeviceType == DeviceConnection.DevicesType.SupremaOutsideTechno ||
                    objDevice.DeviceType == DeviceConnection.DevicesType.VirdiAccuraOutsideTechno)
                {
                    //Outside device Terminal/skin (Techno) Handling
                    switch(attState) 
                    {
                        // Only the entry and exit codes change the direction; any other attState
                        // keeps the door's configured direction.
                        case (int)OutsideDeviceAttendanceCode.entry: 
                                    accessDoor.DoorMovimentType = Parameters.oidDoorMovimentTypeEntry;
                                    break;
                       case (int)OutsideDeviceAttendanceCode.exit:
                                    accessDoor.DoorMovimentType = Parameters.oidDoorMovimentTypeExit;
                                    break;
                    }//end switch

                    // event codes reported by the device as denied access
                    switch (eventType)
                    {
                        // The listed event codes are the ones the device reports as denied; any
                        // other code is recorded as granted.
                        case 20:
                        case 21:
                        case 22:
                        case 23:
                        case 24:
                        case 25:
                        case 27:
                        case 28:
                        case 29:
                        case 30:
                        case 31:
                        case 33:
                        case 34:
                        case 35:
                        case 36:
                        case 37:
                        case 102:
                                    accessDoor.MovimentType = Parameters.oidMovimentsTypeAccessDenied;
                                    break;
                        default:
                                    accessDoor.MovimentType = Parameters.oidMovimentsTypeAccessGranted;
                                    break;
                    }//end switch
                    
                    // A positive doorID means the device is tied to one door, as in an airlock,
                    // and that door's name replaces the stored one.
                    if (doorID > 0)
                    {
                        AccessLogic.AccessDevices.Devices objDevices = new AccessLogic.AccessDevices.Devices();

                        //checks if outsideDevice is associated with a specific door. If true, get door name. (airlock/mantrap)
                        DataTable dtInbioDoorName = objDevices.GetInbioDoorName(idDevice, doorID);
                        // Without a matching row the door keeps its stored name.
                        if (dtInbioDoorName != null && dtInbioDoorName.Rows.Count > 0)
                        {
                            accessDoor.DoorName = dtInbioDoorName.Rows[0]["doorName"].ToString();
                        }
                    }
                }//end if

                // False means this device's movements are not decided here. Clocks and outside
                // devices only record them, and other terminals are checked but get no relay
                // pulse.
                if (!Devices.MustDeviceProcessMoviments(_acTrack.Devs.DtDevices, idDevice))
                {
                    _acTrack.AccessLogger.Debug("Devices.MustDeviceProcessMoviments: ");
                    // clock 
                    if (objDevice.DeviceType == DeviceConnection.DevicesType.Clock_TFT_Netwave ||
                        objDevice.DeviceType == DeviceConnection.DevicesType.Clock_TFT_RS232 ||
                        objDevice.DeviceType == DeviceConnection.DevicesType.SupremaOutsideTechno ||
                        objDevice.DeviceType == DeviceConnection.DevicesType.VirdiAccuraOutsideTechno)
                    {
                        // Uses isVisitor from the raw number, so a visitor is never loaded as an
                        // employee.
                        if (!isVisitor)
                        {
                            RegisterEmployeeMoviment(objEmp, enrollNumber, movimentDate, idDevice, accessDoor, verifyMethod, doorID, eventType, workCode);

                            onlyMovimentMessage = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(movimentDate.ToString("yyyy-MM-dd HH:mm:ss"),
                                                                                                             enrollNumber.ToString(),
                                                                                                             objEmp.Name,
                                                                                                             AccessLogic.AccessEntities.Moviments.GetMovimentTypeStr(objEmp.EmpMoviments.MovimentType),
                                                                                                             deviceName,
                                                                                                             accessDoor.DoorName,
                                                                                                             Moviments.GetMovimentDirectionStr(objEmp.EmpMoviments.MovimentsDirectionType),
                                                                                                             objEmp.EmpMoviments.InfoString,
                                                                                                             objEmp.EmpMoviments.MovimentType.ToString(),
                                                                                                             accessDoor.IdDoor);
                        }
                        else
                        {
                            // The visitor path records the movement first, then looks for an
                            // associated visitor to show in the message.
                            RegisterVisitorMoviment(objVis, movimentDate, enrollNumber, idDevice, accessDoor, verifyMethod, cardReq.CardNumber, doorID);

                            string visitorNumber = enrollNumber.ToString();

                            try
                            {
                                DataTable dtVis = objVis.GetVisitor(objVis.IdVisitors, false);
                                if (dtVis != null && dtVis.Rows.Count > 0)
                                {
                                    // For a visitor that allows master association, the first
                                    // visitor listed under it replaces both the number and the
                                    // data shown. For example, master 500 with associate 501
                                    // broadcasts 501.
                                    if (Convert.ToBoolean(dtVis.Rows[0]["allowMasterAssociation"]))
                                    {
                                        DataTable dtAssociatesUnder = objVis.GetVisitorsAssociationsUnder(objVis.IdVisitors);
                                        if (dtAssociatesUnder != null && dtAssociatesUnder.Rows.Count > 0)
                                        {
                                            DataTable dtUnderAssociate = objVis.GetVisitor(dtAssociatesUnder.Rows[0]["idVisitorsUnder"].ToString(), false);
                                            if (dtUnderAssociate != null && dtUnderAssociate.Rows.Count > 0)
                                            {
                                                visitorNumber = dtUnderAssociate.Rows[0]["number"].ToString();
                                                // Reloading the visitor also changes objVis.Name and
                                                // VisitorMovs, which the message below reads.
                                                objVis.LoadVisitorData(Convert.ToInt32(visitorNumber));
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception e1)
                            {
                                // Any failure in the association lookup is logged and the message
                                // falls back to the scanned visitor's number and data.
                                _acTrack.AccessLogger.Error("", e1);
                            }

                            onlyMovimentMessage = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(movimentDate.ToString("yyyy-MM-dd HH:mm:ss"),
                                                                                                             visitorNumber,
                                                                                                             objVis.Name,
                                                                                                             AccessLogic.AccessEntities.Moviments.GetMovimentTypeStr(objVis.VisitorMovs.MovimentType),
                                                                                                             deviceName, accessDoor.DoorName,
                                                                                                             Moviments.GetMovimentDirectionStr(objVis.VisitorMovs.MovimentsDirectionType),
                                                                                                             objVis.VisitorMovs.InfoString,
                                                                                                             objVis.VisitorMovs.MovimentType.ToString(), accessDoor.IdDoor);
                        }
                    }
                    else
                    {
                        //terminals 
                        if (!isVisitor)
                        {
                            // mustOpenCloseDoor is false, so these terminals get the access check
                            // and message but no relay pulse from here.
                            RegisterProcessedEmployeeMoviment(out onlyMovimentMessage, enrollNumber, movimentDate, idDevice, verifyMethod, 
                                                              accessDoor, accessDoneByDoor, objEmp, objDevice, deviceName, false, empExists, 
                                                              commonIdDevice, false, new SirenePlayer(), doorID, tnaEvent,
                                                              eventType, attState, workCode);
                        }
                        else
                        {
                            // Same call as in the processing branch below, but with
                            // mustOpenCloseDoor false and playSirene false.
                            RegisterProcessedVisitorMoviment(out onlyMovimentMessage, objVis, cardReq, enrollNumber, movimentDate, 
                                                             idDevice, verifyMethod, accessDoor, accessDoneByDoor, 
                                                             deviceName, objDevice, false, empExists, commonIdDevice, 
                                                             false, new SirenePlayer(), doorID);  
                        }
                    }
                }
                else
                {
                    // This device's movements are decided here: the full check runs and the grant
                    // or deny relay is pulsed.
                    _acTrack.AccessLogger.Debug("MustDeviceProcessMoviments: else");
                    if (!isVisitor)
                    {
                        _acTrack.AccessLogger.Debug("is employee");
                        // validAntiPassbackTicket is always false at this point and is passed as
                        // playSirene.
                        RegisterProcessedEmployeeMoviment(out onlyMovimentMessage, enrollNumber, movimentDate, idDevice, verifyMethod, 
                                                          accessDoor, accessDoneByDoor, objEmp, objDevice, deviceName, true, 
                                                          empExists, commonIdDevice, validAntiPassbackTicket, sirenePlay, 
                                                          doorID, tnaEvent, eventType, attState, workCode);
                    }
                    else
                    {
                        _acTrack.AccessLogger.Debug("is visitor");
                        RegisterProcessedVisitorMoviment(out onlyMovimentMessage, objVis, cardReq, enrollNumber, movimentDate, 
                                                         idDevice, verifyMethod, accessDoor, accessDoneByDoor,
                                                         deviceName, objDevice, true, empExists, commonIdDevice,
                                                         validAntiPassbackTicket, sirenePlay, doorID);  
                    }
                }

                // Only granted movements change zone occupancy; the empty zone id recounts every
                // zone of this device.
                if (onlyMovimentMessage.IdMovimentType == Parameters.oidMovimentsTypeAccessGranted)
                {
                    CheckAccessZoneCapacity(idDevice, "");
                }

                // Door sounds need the device to have doors and the playSounds setting to be true.
                if (accessDoneByDoor)
                {
                    _acTrack.AccessLogger.Debug("accessDoneByDoor");
                    bool playSirens = false;

                    try
                    {
                        // A missing playSounds key gives false without an exception; text that is
                        // not a boolean throws and is logged, leaving false.
                        playSirens = Convert.ToBoolean(ConfigurationManager.AppSettings["playSounds"]);
                    }
                    catch
                    {
                        _acTrack.AccessLogger.Error("Error getting from appSettings playSounds parameter");
                    }

                    if (playSirens)
                    {
                        Sounds playSound = new Sounds();

                        // Sounds play only when the door has a sound stored; the folder comes from
                        // GetSoundDirectory.
                        if (playSound.LoadDoorSound(accessDoor.IdDoor))
                        {
                            SoundManager doorSound = new SoundManager(playSound);
                            doorSound.PlaySound(GetSoundDirectory());
                        }
                    }//end if

                }//end if

                // The broadcast comes before the LCD reset, so clients get the movement even if
                // the LCD write fails.
                broadcastTCPMessage(onlyMovimentMessage.GetByteListFromObject());
                
                objDevice.WriteToLCD(0, 0, defaultLCDMessage);
            }
        }

        /// <summary>
        /// Follows ProcessNewMoviment's processing path without its device checks: every ticket is
        /// decided and the relay is pulsed, and zone capacity is not recounted.
        /// </summary>
        private void ProcessExternalMoviment(bool validTicket, string ticketNumber, string idDevice, string ipAdress, DateTime movimentDate, 
                                             string deviceName, int verifyMethod, Doors accessDoor, bool accessDoneByDoor, 
                                             CardRequisition cardReq, Hashtable digitalInput, string commonIdDevice)
        {
            _acTrack.AccessLogger.Debug("External - " + deviceName + ": " + ticketNumber + "|" +
                                        movimentDate.ToString("yyyy-MM-dd HH:mm:ss"));
            TCP_Messages.ServerToClientMessages.OnlineMoviments_SC onlyMovimentMessage = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC();
            Visitors objVis = new Visitors();
            DeviceConnection objDevice = (DeviceConnection)_deviceList[commonIdDevice];
            bool validAntiPassbackTicket = false;
            SirenePlayer sirenePlay = new SirenePlayer();
            string defaultLCDMessage = String.Empty;

            if (_devicesKeyManagers != null && _devicesKeyManagers.ContainsKey(commonIdDevice))
            {
                defaultLCDMessage = ((KeyboardManager)_devicesKeyManagers[commonIdDevice]).DefaultLCDMessage;
            }

            bool empExists = true;

            // Always opens or closes the door (mustOpenCloseDoor true); the printed-ticket check
            // is the starting decision.
            RegisterProcessedExternalTicketMoviment(out onlyMovimentMessage, objVis, cardReq, validTicket,
                                                    movimentDate, idDevice, verifyMethod,
                                                    accessDoor, accessDoneByDoor,
                                                    deviceName, objDevice, true, empExists, commonIdDevice,
                                                    validAntiPassbackTicket, sirenePlay);

            if (accessDoneByDoor)
            {
                bool playSirens = false;

                try
                {
                    // As in ProcessNewMoviment, a missing key gives false and invalid text is
                    // logged.
                    playSirens = Convert.ToBoolean(ConfigurationManager.AppSettings["playSounds"]);
                }
                catch
                {
                    _acTrack.AccessLogger.Error("Error getting from appSettings playSounds parameter");
                }

                if (playSirens)
                {
                    Sounds playSound = new Sounds();
                    if (playSound.LoadDoorSound(accessDoor.IdDoor))
                    {
                        SoundManager doorSound = new SoundManager(playSound);
                        doorSound.PlaySound(GetSoundDirectory());
                    }
                }//end if
                     
            }//end if
            
            // Broadcast first, then the LCD goes back to the device's default text.
            broadcastTCPMessage(onlyMovimentMessage.GetByteListFromObject());

            objDevice.WriteToLCD(0, 0, defaultLCDMessage);
        }

        private string GetSoundDirectory()
        {
            try
            {
                // A missing key makes the ToString call throw, and the catch then returns the
                // process's current directory.
                return ConfigurationManager.AppSettings["soundsFolderDirectory"].ToString();
            }
            catch (Exception soundExcept)
            {
                _acTrack.AccessLogger.Error("Error getting sound directory!!! returning System.IO.Directory.GetCurrentDirectory() : " + System.IO.Directory.GetCurrentDirectory(), soundExcept);
                return System.IO.Directory.GetCurrentDirectory();
            }
        }

        private bool CheckSensorDoors()
        {
            try
            {
                // A missing key converts to false without an exception; only text that is not a
                // boolean reaches the catch.
                return Convert.ToBoolean(ConfigurationManager.AppSettings["checkSensorDoors"]);
            }
            catch (Exception e)
            {
                _acTrack.AccessLogger.Error("Error getting check sensor doors! returning false", e);
                return false;
            }
        }

        private void SetCurrentMovType(string idDevice, Doors.DoorMovType doorMovType)
        {
            try
            {
                // Unknown ids are only logged, so the table never gains devices beyond those added
                // by the constructor.
                if (_currentMovimentDevice.ContainsKey(idDevice))
                {
                    _currentMovimentDevice[idDevice] = doorMovType;
                }
                else
                {
                    _acTrack.AccessLogger.Warn("Set current mov type : _currentMovimentDevice[idDevice] dont contain idDevice : " + idDevice);
                }
            }
            catch (Exception e)
            {
                _acTrack.AccessLogger.Error("Error setting current mov Type!!", e);
            }
        }

        /// <summary>
        /// Registra the processed external ticket moviment
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="objVis">Visitors</param>
        /// <param name="accessGranted">Access granted</param>
        /// <param name="movimentDate">Moviment date</param>
        /// <param name="idDevice">Id device</param>
        /// <param name="verifyMethod">Verify method</param>
        /// <param name="deviceName">Device name</param>
        ///<param name="objDevice">DeviceConnection</param>
        ///<param name="mustOpenCloseDoor">mustOpenCloseDoor</param>
        ///<param name="mustCheckAccessSchedules">mustCheckAccessSchedules</param>
        private void RegisterProcessedExternalTicketMoviment(out TCP_Messages.ServerToClientMessages.OnlineMoviments_SC message,
                                                               Visitors objVis, CardRequisition cardReq, bool accessGranted, DateTime movimentDate, string idDevice, int verifyMethod,
                                                               Doors accessDoor, bool accessDoneByDoor, string deviceName, DeviceConnection objDevice,
                                                               bool mustOpenCloseDoor, bool mustCheckAccessSchedules, string commonIdDevice, bool playSirene, SirenePlayer sirenePlay)
        {
            // Tickets have no enroll number, so the message always carries "1" in that place.
            string enrollNumber = "1";

            objVis.CardReq = cardReq;

            // Set before any branch, so the out parameter holds a value on every path.
            message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC();

            if (Devices.IsParkingLotControler(_acTrack.Devs.DtDevices, idDevice))
            {
                ParkingLots visParkingLot = new ParkingLots();
                visParkingLot.LoadParkingLotsDataByDevice(idDevice);

                // A full lot turns a valid ticket into a denial, using the same strict comparison
                // as the other paths; nothing here turns an invalid ticket into a grant.
                if (visParkingLot.ActualOcupation > visParkingLot.MaxCapacity)
                {
                    _acTrack.AccessLogger.Debug("Parking Lot actual ocupation " + visParkingLot.ActualOcupation + " > " + visParkingLot.MaxCapacity); 
                    accessGranted = false;
                }
            }

            // ProcessExternalMoviment always passes true, so each ticket pulses either the grant
            // relay or the deny relay.
            if (mustOpenCloseDoor)
            {
                if (accessGranted)
                {
                    _acTrack.Devs.GrantAccess(idDevice, objDevice, accessDoor.RelayNumber, Devices.IsManualClosing(_acTrack.Devs.DtDevices, idDevice), -1);
                }
                else
                {
                    _acTrack.Devs.DenyAccess(idDevice, objDevice, accessDoor.RelayDenyNumber);
                }
            }

            // The type, direction and info come from objVis.VisitorMovs, not from the local
            // accessGranted flag.
            message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(movimentDate.ToString("yyyy-MM-dd HH:mm:ss"),
                                                                                 enrollNumber,
                                                                                 objVis.Name,
                                                                                 AccessLogic.AccessEntities.Moviments.GetMovimentTypeStr(objVis.VisitorMovs.MovimentType),
                                                                                 deviceName,
                                                                                 accessDoor.DoorName,
                                                                                 Moviments.GetMovimentDirectionStr(objVis.VisitorMovs.MovimentsDirectionType),
                                                                                 objVis.VisitorMovs.InfoString,
                                                                                 objVis.VisitorMovs.MovimentType.ToString(),
                                                                                 accessDoor.IdDoor);
        }

        /// <summary>
        /// Registra the processed visitor moviment
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="objVis">Visitors</param>
        /// <param name="enrollNumber">Enroll number</param>
        /// <param name="movimentDate">Moviment date</param>
        /// <param name="idDevice">Id device</param>
        /// <param name="verifyMethod">Verify method</param>
        /// <param name="deviceName">Device name</param>
        ///<param name="objDevice">DeviceConnection</param>
        ///<param name="mustOpenCloseDoor">mustOpenCloseDoor</param>
        ///<param name="mustCheckAccessSchedules">mustCheckAccessSchedules</param>
        private void RegisterProcessedVisitorMoviment(out TCP_Messages.ServerToClientMessages.OnlineMoviments_SC message, 
                                                      Visitors objVis, CardRequisition cardReq, int enrollNumber, DateTime movimentDate, 
                                                      string idDevice, int verifyMethod, Doors accessDoor, bool accessDoneByDoor,
                                                      string deviceName, DeviceConnection objDevice, 
                                                      bool mustOpenCloseDoor, bool mustCheckAccessSchedules, string commonIdDevice,
                                                      bool playSirene, SirenePlayer sirenePlay, int doorID)
        {
            // Assigned up front so the out value is set even when the duplicate check returns
            // early.
            message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC();

            if (System.DateTime.Now < _lastBioMaxLastVisitorProcess.AddSeconds(3))
            {
                _acTrack.AccessLogger.Debug("Ignore moviment");
            }

            // Updated on every call, including calls that are then dropped as duplicates.
            _lastBioMaxLastVisitorProcess = System.DateTime.Now;

            _acTrack.AccessLogger.Debug("RegisterProcessedVisitorMoviment");
            objVis.CardReq = cardReq;
            message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC();

            VisitorMoviments objVisMoviments = new VisitorMoviments();

            // A movement already logged for this visitor at this date is dropped. No relay is
            // pulsed, and the caller broadcasts the default message set above.
            if (objVisMoviments.IsDuplicatedMovementLog(enrollNumber, movimentDate))
            {
                _acTrack.AccessLogger.Warn("Visitor nr : " + enrollNumber + " Moviment ignored ! moviment date : " + movimentDate.ToString("yyyy-MM-dd HH:mm:ss"));
                return;  
            }

            // As for employees, access starts granted and can only become denied.
            bool accessGranted = true;

            if (Devices.IsParkingLotControler(_acTrack.Devs.DtDevices, idDevice)) // verificações do parque de estacionamento
            {
                ParkingLots visParkingLot = new ParkingLots();
                visParkingLot.LoadParkingLotsDataByDevice(idDevice);

                if (visParkingLot.ActualOcupation > visParkingLot.MaxCapacity)
                {
                    _acTrack.AccessLogger.Debug("Parking Lot actual ocupation " + visParkingLot.ActualOcupation + " > " + visParkingLot.MaxCapacity); 
                    accessGranted = false;
                }
            }

            if (accessGranted)
            {
                _acTrack.AccessLogger.Debug("accessGranted");
                // Runs only when the lot is not full; card balance and the requisition's card
                // number are part of the visitor rule.
                accessGranted = objVis.HasVisitorAccess(enrollNumber, idDevice, movimentDate, verifyMethod, accessDoor, _acTrack.Param.AllowAccessOnHolidays, accessDoneByDoor, _acTrack.Param.CardBalanceControl,
                                                        _acTrack.Param.ToleranceEntry, _acTrack.Param.ToleranceOut, mustCheckAccessSchedules, objVis.CardReq.CardNumber, _acTrack.Param.IsAntiPassback, doorID);
            }

            // Same siren rule as for employees: a granted exit at a parking lot controller when
            // ParkingLotManager is on.
            if (accessDoor.DoorMovimentType == Parameters.oidDoorMovimentTypeExit && _acTrack.Param.ParkingLotManager && Devices.IsParkingLotControler(_acTrack.Devs.DtDevices, idDevice) && accessGranted)
            {
                TryPlaySirene(idDevice, _deviceDigitalInputs[idDevice]);
            }

            if (mustOpenCloseDoor)
            {
                if (accessGranted)
                {
                    //Possible Double Pulse
                    int numberMultipleOpens = 1;
                    // The default of 5 is kept only when the setting throws; a missing key
                    // converts to 0.
                    int doublePulseRelayClosedSeconds = 5;

                    try
                    {
                        doublePulseRelayClosedSeconds = Convert.ToInt32(ConfigurationManager.AppSettings["MultipleOpensTimeToSleep"]);
                    }
                    catch
                    {
                        _acTrack.AccessLogger.Debug("Field MultipleOpensTimeToSleep missing in configuration file or invalid");
                    }

                    // Seconds become milliseconds for Thread.Sleep: a setting of 3 gives 3000.
                    doublePulseRelayClosedSeconds *= 1000;

                    // GrantAccess runs numberMultipleOpens times, and the sleep happens only
                    // before the second and later openings.
                    for (int i = 0; i < numberMultipleOpens; i++)
                    {
                        if (i > 0)
                        {
                            Thread.Sleep(doublePulseRelayClosedSeconds);
                        }

                        _acTrack.Devs.GrantAccess(idDevice, objDevice, accessDoor.RelayNumber, Devices.IsManualClosing(_acTrack.Devs.DtDevices, idDevice), -1);
                    }
                }
                else
                {
                    _acTrack.Devs.DenyAccess(idDevice, objDevice, accessDoor.RelayDenyNumber);
                }
            }

            // Same association rule as the clock path: a master visitor's first associate replaces
            // the number and data shown.
            string visitorNumber = enrollNumber.ToString();

            try
            {
                DataTable dtVis = objVis.GetVisitor(objVis.IdVisitors, false);
                if (dtVis != null && dtVis.Rows.Count > 0)
                {
                    if (Convert.ToBoolean(dtVis.Rows[0]["allowMasterAssociation"]))
                    {
                        DataTable dtAssociatesUnder = objVis.GetVisitorsAssociationsUnder(objVis.IdVisitors);
                        if (dtAssociatesUnder != null && dtAssociatesUnder.Rows.Count > 0)
                        {
                            DataTable dtUnderAssociate = objVis.GetVisitor(dtAssociatesUnder.Rows[0]["idVisitorsUnder"].ToString(), false);
                            if (dtUnderAssociate != null && dtUnderAssociate.Rows.Count > 0)
                            {
                                visitorNumber = dtUnderAssociate.Rows[0]["number"].ToString();
                                objVis.LoadVisitorData(Convert.ToInt32(visitorNumber));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure here is logged, and the message keeps the scanned visitor's number and
                // data.
                _acTrack.AccessLogger.Error("", ex);
            }

            // Built from objVis after any reload, so the name and movement fields belong to the
            // visitor whose number is shown.
            message = new TCP_Messages.ServerToClientMessages.OnlineMoviments_SC(movimentDate.ToString("yyyy-MM-dd HH:mm:ss"),
                                                                                 visitorNumber,
                                                                                 objVis.Name,
                                                                                 AccessLogic.AccessEntities.Moviments.GetMovimentTypeStr(objVis.VisitorMovs.MovimentType),
                                                                                 deviceName,
                                                                                 accessDoor.DoorName,
                                                                                 Moviments.GetMovimentDirectionStr(objVis.VisitorMovs.MovimentsDirectionType),
                                                                                 objVis.VisitorMovs.InfoString,
                                                                                 objVis.VisitorMovs.MovimentType.ToString(),
                                                                                 accessDoor.IdDoor);
        }

        #endregion
    }
}
