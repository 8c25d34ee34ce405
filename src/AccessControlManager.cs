/*
 * Runs the access-control service inside a Windows Forms form. The constructor builds a TCP
 * message manager and a device manager, links each to the other, and starts a one-minute timer
 * that handles clock-driven jobs: setting device time, resetting anti-passback and reconnecting
 * devices. The public methods run batch jobs against the database and the devices. These cover
 * pending user deletions and reactivations, zone-based card enabling, schedule pushes, device
 * restarts and a queue of device commands whose results are written back. Importing users from a
 * device rebuilds that device's user links and creates or updates employee and visitor records,
 * fingerprints, faces and cards through the private Add/Update helpers. The two manager fields are
 * shared state that the rebuild methods replace, and each replacement re-links both directions.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Data;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using System.Data.SqlClient;

using AccessLogic;
using TCP_Messages;
using DeviceConnections;
using AccessLogic.AccessCore;
using AccessLogic.AccessEntities;
using AccessLogic.AccessDevices;

namespace AccessTrackControlManager
{
    /// <summary>
    /// Form subclass that owns the manager pair and the timer. It hands itself to every TCP manager
    /// it creates, so this form object is the owner the message layer receives.
    /// </summary>
    public class AccessControlManager : Form
    {
        /// <summary>
        /// _tcpManager and _deviceManager hold references to each other. Whenever one is replaced,
        /// the other's property must be reassigned, or the survivor keeps using the discarded
        /// instance.
        /// </summary>
        private TCP_MessagesManager _tcpManager;
        private DeviceManager _deviceManager;

        /// <summary>
        /// Port kept after construction so that ReconnectTCPServer can build a replacement manager
        /// on the same number.
        /// </summary>
        private int _tcpPort;
        /// <summary>
        /// Shared context that supplies the parameters (Param), the logger, the current user for
        /// audit entries and the string lookup for audit texts.
        /// </summary>
        private AccessLogic.AccessTrack _acTrack;

        /// <summary>
        /// A Windows Forms timer, so Tick runs on the thread that owns the form's message loop; a
        /// long-running tick delays the next one and the form's own messages.
        /// </summary>
        System.Windows.Forms.Timer taskTimer = null;

        /// <summary>
        /// Both arguments are stored before MainOperation runs, because building the managers reads
        /// _tcpPort and _acTrack.
        /// </summary>
        public AccessControlManager(int tcpPort, AccessTrack acTrackRef)
        {
            _acTrack = acTrackRef;
            _tcpPort = tcpPort;

            // The managers exist before the timer is enabled, so the first tick never finds
            // _deviceManager null.
            MainOperation();

            taskTimer = new System.Windows.Forms.Timer();
            // 60000 ms is one minute. Each job in the tick matches on an exact hour and minute, so
            // a longer interval could step over a target minute and skip that job for the day.
            taskTimer.Interval = 60000;
            taskTimer.Tick += taskTimer_Tick;
            taskTimer.Enabled = true;
        }

        /// <summary>
        /// Compares the current clock with fixed times on every tick. An exception from a
        /// conversion or device call is logged and skips the remaining checks of that tick only;
        /// the timer keeps running.
        /// </summary>
        private void taskTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                //check set device time
                if (DateTime.Now.Hour == 4 && DateTime.Now.Minute == 44)
                {
                    // Runs in the 04:44 minute. Every device in DeviceList gets its clock set,
                    // whether enabled or not, because SetDeviceTime is called for each key with no
                    // Enable check.
                    foreach (string deviceKey in _deviceManager.DeviceList.Keys)
                    {
                        _deviceManager.SetDeviceTime(deviceKey);
                    }
                }

                //check empty area antipassback
                if (_acTrack.Param.IsAntiPassbackReset)
                {
                    // AntiPassbackTime is parsed as a date-time only to take its hour and minute;
                    // for a value such as "23:30" the reset runs during 23:30. A value that does
                    // not parse throws into the catch below, which also skips the reconnect check
                    // for that tick.
                    DateTime timeToReset = Convert.ToDateTime(_acTrack.Param.AntiPassbackTime);

                    if (DateTime.Now.Hour == timeToReset.Hour && DateTime.Now.Minute == timeToReset.Minute)
                    {
                        _deviceManager.ResetAntiPassBack();
                    }
                }

                //restart devices
                if (DateTime.Now.Hour % 3 == 0 && DateTime.Now.Minute == 15)
                {
                    // Hour % 3 == 0 with minute 15 matches eight minutes a day: 00:15, 03:15,
                    // 06:15 and so on up to 21:15. This pass only connects enabled devices that
                    // are currently disconnected; no Restart call is made here.
                    foreach (string deviceKey in _deviceManager.DeviceList.Keys)
                    {
                        // DeviceList values come back untyped and are cast to DeviceConnection,
                        // the same pattern used by every device loop in this class.
                        DeviceConnections.DeviceConnection deviceConnection = (DeviceConnections.DeviceConnection)_deviceManager.DeviceList[deviceKey];
                        
                        //conenct device if not connected
                        if (deviceConnection.Enable)
                        {
                            if (!deviceConnection.Connected)
                            {
                                deviceConnection.ConnectEthernet();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is passed to the logger alongside its message; the next tick
                // starts all checks again from the top.
                _acTrack.AccessLogger.Error("taskTimer_Tick: " + ex.Message, ex);
            }
        }

        private void MainOperation()
        {
            // The TCP manager receives this form as its owner and the device manager is built from
            // the shared context; each is then assigned into the other so the two can call across.
            _tcpManager = new TCP_MessagesManager(_tcpPort, this);
            _deviceManager = new DeviceManager(_acTrack);

            _tcpManager.DeviceManager = _deviceManager;

            _deviceManager.TCP_Manager = _tcpManager;
        }

        /// <summary>
        /// A new TCP manager is created on the same port after the old one stops, and it is linked
        /// both ways with the existing device manager.
        /// </summary>
        public void ReconnectTCPServer()
        {
            // The old server is stopped before the replacement is created on the same _tcpPort.
            // The existing device manager is kept and re-linked, so device connections are not
            // touched by a TCP restart.
            _tcpManager.StopTCPServer();
            _tcpManager = new TCP_MessagesManager(_tcpPort, this);
            _tcpManager.DeviceManager = _deviceManager;
            _deviceManager.TCP_Manager = _tcpManager;
        }

        public void ReconnectDevices()
        {
            // The old manager's devices are disconnected before the new DeviceManager is built
            // from _acTrack. The TCP manager keeps its server and only has its DeviceManager
            // property switched.
            _deviceManager.DisconnectAllDevices();
            _deviceManager = new DeviceManager(_acTrack);
            _tcpManager.DeviceManager = _deviceManager;
            _deviceManager.TCP_Manager = _tcpManager;
        }
        
        public void destroyAndBuild()
        {
            _deviceManager.DisconnectAllDevices();
            // The field is cleared and GC.Collect is forced before the rebuild. The TCP manager
            // still references the old device manager until the reassignment two lines below.
            _deviceManager = null;
            GC.Collect();
            _deviceManager = new DeviceManager(_acTrack);
            _tcpManager.DeviceManager = _deviceManager;
            _deviceManager.TCP_Manager = _tcpManager;
        }

        /// <summary>
        /// Drains three database queues in order: pending deletions, pending reactivations and card
        /// enable/disable requests. Each queue row is removed or marked in the database before the
        /// device writes, so a device failure shows only in the debug log and the row is not
        /// retried. Everything shares one try block: an exception in any row is logged once and
        /// abandons all later rows, while rows already handled keep their changes.
        /// </summary>
        public void DeleteUsersFromDevices()
        {
            try
            {
                string message = string.Empty;

                Employees employees = new Employees();
                
                //delete to delete
                DataTable dtEmployeesToDelete = employees.GetEmployeesToDelete();
                for (int index = 0; index < dtEmployeesToDelete.Rows.Count; index++)
                {
                    // Each row must carry a numeric number column; Convert.ToInt32 on DBNull or
                    // non-numeric text throws and ends the whole run.
                    int number = Convert.ToInt32(dtEmployeesToDelete.Rows[index]["number"]);
                    _acTrack.AccessLogger.Debug("Delete user from device: " + number);

                    // The pending-delete row is removed before any device is touched, so a run
                    // that stops mid-loop will not pick this number up again.
                    employees.DeleteEmployeesToDelete(number.ToString());

                    foreach (string deviceKey in _deviceManager.DeviceList.Keys)
                    {
                        DeviceConnections.DeviceConnection deviceConnection = (DeviceConnections.DeviceConnection)_deviceManager.DeviceList[deviceKey];

                        // Disabled devices are skipped. No connection attempt is made here, so
                        // writing to a disconnected enabled device is left to DeleteUsers.
                        if (deviceConnection.Enable)
                        {
                            //update device
                            bool result = _deviceManager.DeleteUsers(deviceKey, number, out message);
                            _acTrack.AccessLogger.Debug(String.Format("Result of delete number {0} From device {1}: {2}", number, deviceConnection.Name, result));
                        }
                    }
                }

                //reactivate
                DataTable dtEmployeesToReactivate = employees.GetEmployeesToReactivate();
                for (int index = 0; index < dtEmployeesToReactivate.Rows.Count; index++)
                {
                    int number = Convert.ToInt32(dtEmployeesToReactivate.Rows[index]["number"]);
                    _acTrack.AccessLogger.Debug("Reactivate user in device: " + number);
                    
                    // As with deletions, the reactivation row is cleared first, and then the user
                    // is written to every enabled device.
                    employees.DeleteEmployeesToReactivate(number.ToString());

                    foreach (string deviceKey in _deviceManager.DeviceList.Keys)
                    {
                        DeviceConnections.DeviceConnection deviceConnection = (DeviceConnections.DeviceConnection)_deviceManager.DeviceList[deviceKey];

                        // The fixed arguments true, true, true, false, true, 0, 15 are the same
                        // set used for card activation further down, so a reactivated user and a
                        // card-activated employee are written with identical settings.
                        if (deviceConnection.Enable)
                        {
                            //update device
                            bool result = _deviceManager.SetUserDevice(deviceKey, number, 
                                                    true, 
                                                    true, 
                                                    true, 
                                                    false, 
                                                    true, 0, 15);
                            _acTrack.AccessLogger.Debug(String.Format("Result of reactivate number {0} From device {1}: {2}", number, deviceConnection.Name, result));
                        }
                    }
                }

                //enable disable cards
                DataTable dtUsersToProcess = employees.GetUsersToProcess();
                // Each pending row holds a card, an access-zone code and activeOrDisable. A value
                // of 0 writes the card's owner to the zone's devices; any other value deletes the
                // owner from them. The owner is looked up as an employee first and as a visitor
                // only when no employee holds the card.
                for (int index = 0; index < dtUsersToProcess.Rows.Count; index++)
                {
                    string idUserProcess = dtUsersToProcess.Rows[index]["idUsersToProcess"].ToString();
                    string card = dtUsersToProcess.Rows[index]["card"].ToString();
                    string code = dtUsersToProcess.Rows[index]["code"].ToString();
                    // Example: a row with activeOrDisable 1 and a card held by employee number 42
                    // deletes user 42 from every enabled device linked to the zone found by the
                    // row's code.
                    int activeOrDisable = Convert.ToInt32(dtUsersToProcess.Rows[index]["activeOrDisable"]);
                    _acTrack.AccessLogger.Debug(String.Format("UsersToProcess card: {0}, code: {1}, activeOrDisable: {2} ", card,
                                                                                                                        code,
                                                                                                                        activeOrDisable));
                    
                    //get access zone
                    Zones zones = new Zones();
                    // Only the first zone row returned for the code is used; its idAccessZones
                    // selects the devices.
                    DataTable dtZone = zones.getAccessZonesByCode(code);
                    if (dtZone != null && dtZone.Rows.Count > 0)
                    {
                        _acTrack.AccessLogger.Debug("Found access zone");

                        //get zone devices
                        DataTable dtZoneDevices = zones.GetAllAccessZonesDevices(dtZone.Rows[0]["idAccessZones"].ToString());
                        // A zone with no device rows is closed out with a status text, and nothing
                        // is sent to any device.
                        if (dtZoneDevices != null && dtZoneDevices.Rows.Count > 0)
                        {
                            //get user by card
                            //get employees
                            DataTable dtEmployee = employees.GetEmployeeByRfidCardNumber(card, false);
                            // The card is matched against employees first; an empty or null result
                            // falls through to the visitor lookup.
                            if (dtEmployee != null && dtEmployee.Rows.Count > 0)
                            {
                                _acTrack.AccessLogger.Debug("Found employee with card");
                                // The row is marked as processed as an employee before the device
                                // writes, so the stored status does not reflect per-device
                                // results.
                                employees.DeleteUsersToProcess(idUserProcess, "Processado como funcionário!");
                                foreach (DataRow drDevice in dtZoneDevices.Rows)
                                {
                                    // Each zone device id is used as a key into DeviceList, and
                                    // the number sent to the device comes from the first matching
                                    // employee row.
                                    DeviceConnections.DeviceConnection dc = (DeviceConnections.DeviceConnection)_deviceManager.DeviceList[drDevice["idDevices"].ToString()];

                                    if (dc.Enable)
                                    {
                                        // 0 activates using the fixed argument set; any other
                                        // value deletes that employee number from this device.
                                        if (activeOrDisable == 0)
                                        {
                                            _acTrack.AccessLogger.Debug(String.Format("Active employee number {0} in {1}", 
                                                        Convert.ToInt32(dtEmployee.Rows[0]["number"]), dc.Name));
                                            //update device
                                            bool result = _deviceManager.SetUserDevice(drDevice["idDevices"].ToString(),
                                                                                        Convert.ToInt32(dtEmployee.Rows[0]["number"]),
                                                                                        true,
                                                                                        true,
                                                                                        true,
                                                                                        false,
                                                                                        true,
                                                                                        0,
                                                                                        15);
                                            _acTrack.AccessLogger.Debug(String.Format("Result of activate number {0} From device {1}: {2}",
                                                                                            Convert.ToInt32(dtEmployee.Rows[0]["number"]),
                                                                                            dc.Name,
                                                                                            result));
                                        }
                                        else
                                        {
                                            _acTrack.AccessLogger.Debug(String.Format("Disable employee number {0} in {1}", 
                                                        Convert.ToInt32(dtEmployee.Rows[0]["number"]), dc.Name));
                                            bool result = _deviceManager.DeleteUsers(drDevice["idDevices"].ToString(),
                                                                                        Convert.ToInt32(dtEmployee.Rows[0]["number"]),
                                                                                        out message);
                                            _acTrack.AccessLogger.Debug(String.Format("Result of disable number {0} From device {1}: {2}",
                                                                                            Convert.ToInt32(dtEmployee.Rows[0]["number"]),
                                                                                            dc.Name,
                                                                                            result));
                                        }
                                    }
                                }
                            }
                            else
                            {
                                _acTrack.AccessLogger.Debug("Employee not found");

                                //get visitor
                                Visitors visitors = new Visitors();
                                // The visitor fallback mirrors the employee branch, except that
                                // activation goes through SetVisitorDevice. Disabling still uses
                                // DeleteUsers with the visitor's number.
                                DataTable dtVisitor = visitors.GetVisitorByRfidCardNumber(card, false);
                                if (dtVisitor != null && dtVisitor.Rows.Count > 0)
                                {
                                    _acTrack.AccessLogger.Debug("Found visitor with card");
                                    employees.DeleteUsersToProcess(idUserProcess, "Processado como visitante!");
                                    foreach (DataRow drDevice in dtZoneDevices.Rows)
                                    {
                                        DeviceConnections.DeviceConnection dc = (DeviceConnections.DeviceConnection)_deviceManager.DeviceList[drDevice["idDevices"].ToString()];

                                        if (dc.Enable)
                                        {
                                            if (activeOrDisable == 0)
                                            {
                                                //update device
                                                bool result = _deviceManager.SetVisitorDevice(drDevice["idDevices"].ToString(),
                                                                                        Convert.ToInt32(dtVisitor.Rows[0]["number"]),
                                                                                        true,
                                                                                        true,
                                                                                        true,
                                                                                        false,
                                                                                        true,
                                                                                        0,
                                                                                        15);
                                                _acTrack.AccessLogger.Debug(String.Format("Result of activate number {0} From device {1}: {2}",
                                                                                                Convert.ToInt32(dtVisitor.Rows[0]["number"]),
                                                                                                dc.Name,
                                                                                                result));
                                            }
                                            else
                                            {
                                                _acTrack.AccessLogger.Debug(String.Format("Disable visitor number {0} in {1}",
                                                        Convert.ToInt32(dtVisitor.Rows[0]["number"]), dc.Name));
                                                //delete from device
                                                bool result = _deviceManager.DeleteUsers(drDevice["idDevices"].ToString(),
                                                                                            Convert.ToInt32(dtVisitor.Rows[0]["number"]),
                                                                                            out message);
                                                _acTrack.AccessLogger.Debug(String.Format("Result of disable number {0} From device {1}: {2}",
                                                                                                Convert.ToInt32(dtVisitor.Rows[0]["number"]),
                                                                                                dc.Name,
                                                                                                result));
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    _acTrack.AccessLogger.Debug("Visitor not found");
                                    // When neither an employee nor a visitor holds the card, the
                                    // row is closed with a not-found status and no device is
                                    // changed.
                                    employees.DeleteUsersToProcess(idUserProcess, "Não foi encontrado utilizador com o respetivo cartão!");
                                }
                            }
                            
                        }
                        else
                        {
                            _acTrack.AccessLogger.Debug("Access zone has no devices");
                            // Status text stored on the row when the zone has no associated
                            // terminals.
                            employees.DeleteUsersToProcess(idUserProcess, "A zona de acesso não tem terminais associados!");
                        }
                    }
                    else
                    {
                        _acTrack.AccessLogger.Debug("Access zone not found");
                        // Status text stored on the row when no access zone matches the code.
                        employees.DeleteUsersToProcess(idUserProcess, "Não foi encontrada a zona de acesso com o respetivo código!");
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is concatenated through its ToString, so the log line carries the
                // stack trace as text.
                _acTrack.AccessLogger.Error("DeleteUsersFromDevices " + e);
            }
        }

        /// <summary>
        /// Wraps the device manager's schedule import so that a failure is logged instead of
        /// propagated.
        /// </summary>
        public void inBioSchedule()
        {
            try
            {
                _deviceManager.importerInBioSchedule();
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("inBioSchedule " + ex);
            }
        }

        /// <summary>
        /// Pushes every employee returned by GetEmployeesDetailAccess("") to each enabled device of
        /// the eleven types listed below, connecting first when needed. A device that still fails
        /// to connect is skipped without a log entry. There is no try block, so an exception from
        /// the database or a device call reaches the caller and stops the remaining devices.
        /// </summary>
        public void SupremaSchedule()
        {
            string idDevice = string.Empty;

            foreach (string deviceKey in _deviceManager.DeviceList.Keys)
            {
                DeviceConnections.DeviceConnection dc = (DeviceConnections.DeviceConnection)_deviceManager.DeviceList[deviceKey];

                // Type filter of eleven TimeTrackDeviceType values; devices of any other type take
                // no part in this push.
                if (dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.Suprema ||
                        dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaBiostaion2 ||
                        dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaBioEntry ||
                        dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaXPass ||
                        dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaBioEntryW ||
                        dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaBioEntryPlus ||
                        dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaXPass2 ||
                        dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaFacestation ||
                        dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaDStation ||
                        dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaXPassSlim ||
                        dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.SupremaXStation)
                {
                    if (dc.Enable)
                    {
                        if (!dc.Connected)
                        {
                            // One connect attempt is made. Connected is checked again afterwards
                            // because ConnectEthernet can leave the device disconnected.
                            dc.ConnectEthernet();
                        }

                        if (dc.Connected)
                        {
                            idDevice = dc.IdDevice;

                            // Both entity objects and the full employee table are created again
                            // for each qualifying device, so the employee query runs once per
                            // device.
                            Employees employees = new AccessLogic.AccessEntities.Employees();
                            Schedules schedules = new Schedules();


                            DataTable dtEmployee = employees.GetEmployeesDetailAccess("");
                            if (dtEmployee != null)
                            {
                                for (int index = 0; index < dtEmployee.Rows.Count; index++)
                                {
                                    string idEmployees = dtEmployee.Rows[index]["idEmployees"].ToString();
                                    // number, password, card, fingerPrint and privilege must all
                                    // convert; a DBNull in any of them throws out of the method.
                                    int number = Convert.ToInt32(dtEmployee.Rows[index]["number"]);
                                    bool password = Convert.ToBoolean(dtEmployee.Rows[index]["password"]);
                                    bool card = Convert.ToBoolean(dtEmployee.Rows[index]["card"]);
                                    bool fingerprint = Convert.ToBoolean(dtEmployee.Rows[index]["fingerPrint"]);
                                    // face is always sent as false and schedule as 0; only
                                    // defSchedule varies from one employee to the next.
                                    bool face = false;
                                    bool defSchedule = false;
                                    Int32 privilege = Convert.ToInt32(dtEmployee.Rows[index]["privilege"]);
                                    Int32 schedule = 0;

                                    // The query window is today from 00:00:00 to 23:59:59 local
                                    // time. defSchedule becomes true when the employee has at
                                    // least one access schedule row in it. Example: an employee
                                    // with one schedule today is sent with defSchedule true, and
                                    // one with none is sent with false.
                                    DataTable dtEmployeeSchedules
                                        = schedules.GetAllEmployeeAccessSchedulesFromEmployeePeriode(
                                            idEmployees,
                                            new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0, 0),
                                            new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 59, 59));

                                    if (dtEmployeeSchedules != null && dtEmployeeSchedules.Rows.Count > 0)
                                    {
                                        defSchedule = true;
                                    }


                                    _deviceManager.SetUserDevice(
                                                idDevice,
                                                number,
                                                password,
                                                card,
                                                fingerprint,
                                                face,
                                                defSchedule,
                                                privilege,
                                                schedule);

                                }
                            }
                        }
                    }
                }
            }
        }

        public void ReleaseAllDevices()
        {
            _tcpManager.ReleaseAllDevices();
        }

        #region Read Functions
        /// <summary>
        /// Filters raw device log rows down to those not yet stored. Each row's enroll number is
        /// resolved to an employee, and the row is kept only when GetMovimentByEmployeeAndDate
        /// returns no rows for that employee and the row's dwDate. Rows whose number matches no
        /// employee, or whose employee id is "-1", are dropped. A null input returns an empty table
        /// that still has the standard columns.
        /// </summary>
        private DataTable GetNewMovsOnly(DataTable allMovs)
        {
            AccessLogic.AccessEntities.Employees e = new AccessLogic.AccessEntities.Employees();
            AccessLogic.AccessEntities.Moviments m = new AccessLogic.AccessEntities.Moviments();

            DataTable dtNewMovs = BuildDtNewMovs();

            if (allMovs == null)
            {
                return dtNewMovs;
            }

            for (int i = 0; i < allMovs.Rows.Count; i++)
            {
                DataRow movRow = allMovs.Rows[i];
                DataRow eRow = null;

                // dwEnrollNumber is the number as the device stored it. When the converter
                // parameter is on, the number is translated before the employee lookup, and the
                // translated value is also what goes into the output row.
                int enrollNumber = Convert.ToInt32(movRow["dwEnrollNumber"]);

                if (_acTrack.Param.LanvotixConverter)
                {
                    enrollNumber = CommonMethods.ConvertDeviceToLanvotixNumber(enrollNumber);
                }

                DataTable empData = e.GetEmployeeFromNumber(enrollNumber, false);

                if (empData != null && empData.Rows.Count > 0)
                {
                    eRow = empData.Rows[0];
                }

                if (eRow != null)
                {
                    string idEmployee = eRow["idEmployees"].ToString();
                    if (idEmployee != "-1")
                    {
                        DateTime dtDate = Convert.ToDateTime(movRow["dwDate"]);

                        // Any returned movement row means this punch is already stored, and the
                        // device row is dropped.
                        DataTable moviments = m.GetMovimentByEmployeeAndDate(idEmployee, dtDate);

                        if (moviments.Rows.Count == 0)
                        {
                            string employeeName = eRow["name"].ToString();

                            try
                            {

                                // Values are added by position, so their order must match the
                                // columns built in BuildDtNewMovs; the employee id and name follow
                                // the five device fields.
                                dtNewMovs.Rows.Add
                                (
                                        enrollNumber,
                                        movRow["dwVerifyMode"],
                                        movRow["dwInOUTMode"],
                                        movRow["dwWorkCode"],
                                        dtDate,
                                        idEmployee,
                                        employeeName
                                        );
                            }
                            catch (Exception eNMO)
                            {
                                // A row that fails to add, for example because a value cannot be
                                // converted to its column type, is logged, and the loop continues
                                // with the next row.
                                _acTrack.AccessLogger.Error("Error on sync DeviceLogsSynchronize!", eNMO);
                            }

                        }
                    }
                }
            }
            return dtNewMovs;
        }

        /// <summary>
        /// Defines the output schema for GetNewMovsOnly. dwWorkCode is text while the two mode
        /// fields are integers, and Rows.Add converts each positional value to these types or
        /// throws.
        /// </summary>
        private DataTable BuildDtNewMovs()
        {
            DataTable dtNewMovs = new DataTable();

            dtNewMovs.Columns.Clear();
            dtNewMovs.Columns.Add("dwEnrollNumber", typeof(Int32));
            dtNewMovs.Columns.Add("dwVerifyMode", typeof(Int32));
            dtNewMovs.Columns.Add("dwInOUTMode", typeof(Int32));
            dtNewMovs.Columns.Add("dwWorkCode", typeof(string));
            dtNewMovs.Columns.Add("dwDate", typeof(DateTime));
            dtNewMovs.Columns.Add("idEmployee", typeof(string));
            dtNewMovs.Columns.Add("nameEmployee", typeof(string));

            return dtNewMovs;
        }

        /// <summary>
        /// Delegates to POS.SyncUsers with no exception handling, so failures reach the caller.
        /// </summary>
        public void SyncPOSUsers()
        {
            POS pos = new POS();
            pos.SyncUsers();
        }

        /// <summary>
        /// Deletes the visitors' print tickets; any exception is logged and not rethrown.
        /// </summary>
        public void CleanDailyVisitorsTickets()
        {
            try
            {
                Visitors v = new Visitors();
                v.DeleteVisitorsPrintTickets();
            }
            catch (Exception e)
            {
                _acTrack.AccessLogger.Error("CleanDailyVisitorsTickets " + e);
            }
        }

        /// <summary>
        /// Asks the device manager to check capacity for each enabled access zone in turn. It
        /// passes an empty string as the first argument and the zone id as the second; an exception
        /// stops the remaining zones.
        /// </summary>
        public void CheckAccessZoneCapacity()
        {
            try
            {
                Zones z = new Zones();
                DataTable accessZones = z.GetAllAccessZonesEnabled();

                if (accessZones != null && accessZones.Rows.Count > 0)
                {
                    for (int index = 0; index < accessZones.Rows.Count; index++)
                    {
                        _deviceManager.CheckAccessZoneCapacity("", accessZones.Rows[index]["idAccessZones"].ToString());
                    }
                }
            }
            catch (Exception e)
            {
                _acTrack.AccessLogger.Error("CleanDailyVisitorsTickets " + e);
            }
        }

        /// <summary>
        /// Restarts enabled devices one at a time. Each device is connected if needed, sent
        /// Restart, logged with the result, disconnected, left for 30 seconds and then reconnected.
        /// The reconnect happens whether Restart reported true or false.
        /// </summary>
        public void RestartDevices()
        {
            try
            {
                foreach (string key in _deviceManager.DeviceList.Keys)
                {
                    DeviceConnections.DeviceConnection deviceConnection = (DeviceConnections.DeviceConnection)_deviceManager.DeviceList[key];

                    if (deviceConnection.Enable)
                    {
                        if (!deviceConnection.Connected)
                        {
                            _acTrack.AccessLogger.Debug(String.Format("Device not connected, try to connect to restart: {0}", deviceConnection.Name));
                            deviceConnection.ConnectEthernet();
                        }

                        if (deviceConnection.Connected)
                        {
                            bool restart = deviceConnection.Restart();
                            _acTrack.AccessLogger.Debug(String.Format("Result of RestartDevices {0}: {1}", deviceConnection.Name, restart));
                            deviceConnection.Disconnect();
                            // Thread.Sleep blocks the calling thread for 30 s per restarted
                            // device; with four connected devices the method takes at least two
                            // minutes. When run on the form's thread, the form and its timer stay
                            // frozen for that time.
                            System.Threading.Thread.Sleep(30000);
                            deviceConnection.ConnectEthernet();
                        }
                        else
                        {
                            _acTrack.AccessLogger.Debug(String.Format("Device not connected to restart: {0}", deviceConnection.Name));
                        }
                    }
                    else
                    {
                        _acTrack.AccessLogger.Debug(String.Format("Device not enabled to restart: {0}", deviceConnection.Name));
                    }
                }
            }
            catch (Exception e)
            {
                // An exception ends the loop, and devices after the failing one are not restarted.
                _acTrack.AccessLogger.Error("RestartDevices " + e);
            }
        }
        #endregion

        #region Commissions
        /// <summary>
        /// Processes pending Request commands from the commands table. Each row names a device, a
        /// command-type oid and a command string, and is dispatched by comparing the type with the
        /// oids in Parameters. After the branch, UpdateCommand writes success (0 or 1), the error
        /// text and an empty msg for the row. An exception outside the per-branch handlers aborts
        /// the batch, leaving the failing row and all later rows without an update.
        /// </summary>
        public void CheckCommands()
        {
            try
            {
                AllAuxTables t = new AllAuxTables();
                DataTable dtCommands = t.GetCommands(AllAuxTables.CommandType.Request, DateTime.MinValue, DateTime.MinValue);
                
                if (dtCommands != null && dtCommands.Rows.Count > 0)
                {
                    for (int index = 0; index < dtCommands.Rows.Count; index++)
                    {
                        string idCommandsDevices = dtCommands.Rows[index]["idCommandsDevices"].ToString();
                        string idDevices = dtCommands.Rows[index]["idDevices"].ToString();
                        string commandType = dtCommands.Rows[index]["idCommandsDevicesType"].ToString();
                        string command = dtCommands.Rows[index]["command"].ToString();
                        // success starts at 0 and becomes 1 only in a branch that decides the
                        // command worked; error stays empty unless a device-manager call writes
                        // it.
                        int success = 0;
                        string error = string.Empty;
                        string msg = string.Empty;

                        if (commandType == AccessLogic.Parameters.oidCommandsConnect)
                        {
                            // ConnectDevice returns an error text, yet success is set to 1
                            // whatever it returns, so the row records success with that text
                            // attached.
                            error = _deviceManager.ConnectDevice(idDevices, false);
                            success = 1;
                        }
                        else if (commandType == AccessLogic.Parameters.oidCommandsDeleteAdministrators)
                        {
                            // This branch and the next two set success only from the device
                            // manager's boolean result and pass on its out error text.
                            if (_deviceManager.DeleteAdmin(idDevices, out error))
                                success = 1;
                        }
                        else if (commandType == AccessLogic.Parameters.oidCommandsDeleteEvents)
                        {
                            if (_deviceManager.DeleteInbioDeviceEvents(idDevices, command, out error))
                                success = 1;
                        }
                        else if (commandType == AccessLogic.Parameters.oidCommandsDeleteMovements)
                        {
                            if (_deviceManager.DelLog(idDevices, out error))
                                success = 1;
                        }
                        else if (commandType == AccessLogic.Parameters.oidCommandsDeleteMulticard)
                        {
                            // The command string holds seven pipe-separated fields in this order.
                            // Fewer than seven throws IndexOutOfRangeException, which only the
                            // outer handler catches. Example: "3|12|0|1|0|2|998877" sets
                            // multicard_Number to "3", multicard_UserNumber to "12" and
                            // multicard_CardID to "998877", all passed on as strings.
                            string[] param = command.Split('|');
                            string multicard_Number = param[0];
                            string multicard_UserNumber = param[1];
                            string multicard_FUNKEY = param[2];
                            string multicard_LockSetting = param[3];
                            string multicard_Privilege = param[4];
                            string multicard_VerifyType = param[5];
                            string multicard_CardID = param[6];

                            if (_deviceManager.AddInbioMultiCard(idDevices,
                                multicard_Number,
                                multicard_UserNumber,
                                multicard_FUNKEY,
                                multicard_LockSetting,
                                multicard_Privilege,
                                multicard_VerifyType,
                                multicard_CardID,
                                out error))
                                success = 1;
                        }
                        else if (commandType == AccessLogic.Parameters.oidCommandsDeleteUsers)
                        {
                            // The command is the user number. 0 is rejected and leaves success at
                            // 0, while a non-numeric value throws to the outer handler.
                            int userNumber = Convert.ToInt32(command);

                            if (userNumber != 0)
                            {
                                _acTrack.AccessLogger.Debug("DeleteUsers: deviceID: " + idDevices + ", enrollNumber: " + userNumber);
                                if (_deviceManager.DeleteUsers(idDevices, userNumber, out error))
                                    success = 1;
                            }
                        }
                        else if (commandType == AccessLogic.Parameters.oidCommandsDisconnect)
                        {
                            
                            // The disconnect is recorded as success regardless of what
                            // DisconnectDevice reports in error.
                            _deviceManager.DisconnectDevice(idDevices, out error);
                            success = 1;
                        }
                        else if (commandType == AccessLogic.Parameters.oidCommandsEnrollUsers)
                        {
                            // StartEnroll runs before the command is parsed. A non-numeric command
                            // therefore still starts enrollment and then throws to the outer
                            // handler, leaving the row without an update.
                            _deviceManager.StartEnroll(idDevices);
                            int userNumber = Convert.ToInt32(command);

                            success = 1;
                        }
                        else if (commandType == AccessLogic.Parameters.oidCommandsGetMovements)
                        {
                        }
                        else if (commandType == AccessLogic.Parameters.oidCommandsGetStatus)
                        {
                        }
                        else if (commandType == AccessLogic.Parameters.oidCommandsGetUsers)
                        {
                            // Imports the users stored on the device into the database. userNumber
                            // is passed to GetUsersOnDevice, and the rest of the branch runs only
                            // when the device reports success.
                            int userNumber = Convert.ToInt32(command);
                            bool getSuccess = false;
                            DataTable dtuser = _deviceManager.GetUsersOnDevice(idDevices, userNumber, out getSuccess);
                            if (getSuccess)
                            {
                                success = 1;

                                // dc supplies the device name for audit texts, the integration
                                // flags for card conversion and the DeviceType for the record
                                // helpers.
                                DeviceConnections.DeviceConnection dc = (DeviceConnections.DeviceConnection)_deviceManager.DeviceList[idDevices];
                                Devices d = new Devices();
                                Employees e = new Employees();

                                // Snapshot of the known access users, taken once before any record
                                // in this loop is added.
                                Hashtable htExistentUsers = e.GetExistentAccessUsers();

                                //clear device lists
                                d.DeleteAllUsersInDevice(idDevices);

                                // The device's user links are deleted just before this loop
                                // (DeleteAllUsersInDevice). Each user that a helper processes
                                // successfully re-adds its own link.
                                for (int indexM = 0; indexM < dtuser.Rows.Count; indexM++)
                                {
                                    int number = Convert.ToInt32(dtuser.Rows[indexM]["dwEnrollNumber"]);
                                    string name = dtuser.Rows[indexM]["name"].ToString();
                                    string password = dtuser.Rows[indexM]["password"].ToString();
                                    int privilege = Convert.ToInt32(dtuser.Rows[indexM]["privilege"]);
                                    int customID = 0;
                                    string rfidCardNumber = dtuser.Rows[indexM]["card"].ToString();
                                    bool hasRFID = false;

                                    // customID falls back to 0 when the column is missing, null or
                                    // not numeric.
                                    try
                                    {
                                        customID = Convert.ToInt32(dtuser.Rows[indexM]["customID"]);
                                    }
                                    catch
                                    {
                                        customID = 0;
                                    }

                                    // A card counts as present unless its text is empty, "-1" or
                                    // "0". For example, "0" gives hasRFID false, while "0012"
                                    // gives true.
                                    if (rfidCardNumber != string.Empty && rfidCardNumber != "-1" && rfidCardNumber != "0")
                                    {
                                        hasRFID = true;
                                    }

                                    bool enabled = Convert.ToBoolean(dtuser.Rows[indexM]["enabled"]);

                                    // The fingers column must hold a DataTable, or the cast throws
                                    // outside the local try blocks. The table is passed on only
                                    // when HasValidFingerPrints accepts it; otherwise an empty
                                    // table goes to the helpers.
                                    bool hasFingerPrint = FingerPrints.HasValidFingerPrints((DataTable)dtuser.Rows[indexM]["fingers"]);
                                    DataTable dtFingers = new DataTable();
                                    if (hasFingerPrint)
                                        dtFingers = (DataTable)dtuser.Rows[indexM]["fingers"];

                                    bool hasFace = false;
                                    DataTable dtFaces = new DataTable();
                                    // Faces are optional: a missing column or a value that is not
                                    // a DataTable leaves hasFace false with an empty table.
                                    // hasFace becomes true only when the first face row has
                                    // tmpLength above 0; later rows are not examined.
                                    try
                                    {
                                        dtFaces = (DataTable)dtuser.Rows[indexM]["faces"];

                                        if (dtFaces != null && dtFaces.Rows.Count > 0)
                                        {
                                            int tmpLength = 0;
                                            try
                                            {
                                                tmpLength = Convert.ToInt32(dtFaces.Rows[0]["tmpLength"]);
                                            }
                                            catch
                                            {
                                            }

                                            if (tmpLength > 0)
                                            {
                                                hasFace = true;
                                            }
                                        }
                                    }
                                    catch
                                    {
                                        hasFace = false;
                                        dtFaces = new DataTable();
                                    }

                                    //if supremaIntegrated and enabled wiegand
                                    string numberIntegration = string.Empty;

                                    try
                                    {
                                        // For integrated devices that need card conversion, the
                                        // original card text is kept in numberIntegration and
                                        // rfidCardNumber is reduced to its low 24 bits. The number
                                        // is written in hex, only the last six hex digits are
                                        // kept, and those are parsed back to decimal. Example:
                                        // 123456789 is 75BCD15 in hex, the last six digits 5BCD15
                                        // give 6016277, and numberIntegration keeps "123456789".
                                        if (dc.IsIntegrated && dc.NeedCardConversion)
                                        {
                                            numberIntegration = rfidCardNumber;

                                            string numberHex = long.Parse(rfidCardNumber).ToString("X");

                                            if (numberHex.Length > 6)
                                            {
                                                numberHex = numberHex.Substring(numberHex.Length - 6);
                                            }

                                            //convert suprema in card number
                                            rfidCardNumber = Int32.Parse(numberHex, System.Globalization.NumberStyles.HexNumber).ToString();
                                        }
                                    }
                                    catch (Exception eIC)
                                    {
                                        // A card text that is not a valid long, such as an empty
                                        // string, is logged here. rfidCardNumber then stays as
                                        // read, while numberIntegration already holds the copy.
                                        _acTrack.AccessLogger.Error("", eIC);
                                    }

                                    // Unknown numbers are created and known ones updated; in both
                                    // cases Visitors.IsVisitor decides whether the number is
                                    // handled as a visitor or as an employee. An audit entry
                                    // naming the user and the device is written only when the
                                    // helper returns true.
                                    if (!htExistentUsers.ContainsKey(number))//new user
                                    {
                                        Visitors v = new Visitors();

                                        if (!v.IsVisitor(number))
                                        {
                                            if (AddNewEmployeeData(number,
                                                                        name,
                                                                        password,
                                                                        hasFingerPrint,
                                                                        hasRFID,
                                                                        dtFingers,
                                                                        rfidCardNumber,
                                                                        Devices.GetDeviceType(dc.DeviceType),
                                                                        idDevices,
                                                                        enabled,
                                                                        customID,
                                                                        hasFace,
                                                                        dtFaces,
                                                                        numberIntegration))
                                            {
                                                _acTrack.addSystemAudit(Parameters.oidSystemAuditTypeAction, string.Format(_acTrack.Rm_GetString("Importado utilizador {0} do terminal {1}", ""), name, dc.Name), _acTrack.Users.IdUser, "");
                                            }
                                        }
                                        else
                                        {

                                            if (AddNewVisitorData(number,
                                                                        name,
                                                                        password,
                                                                        hasFingerPrint,
                                                                        hasRFID,
                                                                        dtFingers,
                                                                        rfidCardNumber,
                                                                        Devices.GetDeviceType(dc.DeviceType),
                                                                        idDevices,
                                                                        enabled,
                                                                        hasFace,
                                                                        dtFaces))
                                            {
                                                _acTrack.addSystemAudit(Parameters.oidSystemAuditTypeAction, string.Format(_acTrack.Rm_GetString("Importado visitante {0} do terminal {1}", ""), name, dc.Name), _acTrack.Users.IdUser, "");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Visitors v = new Visitors();

                                        if (!v.IsVisitor(number))
                                        {
                                            // The existing employee id is looked up by number, and
                                            // the helper replaces that employee's password,
                                            // biometrics and card with the device data.
                                            string idEmployee = e.GetIdEmployee(number);

                                            if (UpdateEmployeeIDData(idEmployee,
                                                                        password,
                                                                        hasFingerPrint,
                                                                        hasRFID,
                                                                        dtFingers,
                                                                        rfidCardNumber,
                                                                        Devices.GetDeviceType(dc.DeviceType),
                                                                        idDevices,
                                                                        customID,
                                                                        hasFace,
                                                                        dtFaces,
                                                                        numberIntegration))
                                            {
                                                _acTrack.addSystemAudit(Parameters.oidSystemAuditTypeAction, string.Format(_acTrack.Rm_GetString("Importado utilizador {0} do terminal {1}", ""), name, dc.Name), _acTrack.Users.IdUser, "");
                                            }
                                        }
                                        else
                                        {
                                            // LoadVisitorData fills v, and the update uses
                                            // v.IdVisitors. If loading fails, the visitor is
                                            // skipped and no audit is written.
                                            if (v.LoadVisitorData(number))
                                            {

                                                if (UpdateVisitorIDData(v.IdVisitors,
                                                                        password,
                                                                        hasFingerPrint,
                                                                        hasRFID,
                                                                        dtFingers,
                                                                        rfidCardNumber,
                                                                        Devices.GetDeviceType(dc.DeviceType),
                                                                        idDevices,
                                                                        hasFace,
                                                                        dtFaces))
                                                {
                                                    _acTrack.addSystemAudit(Parameters.oidSystemAuditTypeAction, string.Format(_acTrack.Rm_GetString("Importado visitante {0} do terminal {1}", ""), name, dc.Name), _acTrack.Users.IdUser, "");
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else if (commandType == AccessLogic.Parameters.oidCommandsGrantAccess)
                        {
                        }
                        else if (commandType == AccessLogic.Parameters.oidCommandsReadCard)
                        {
                        }
                        else if (commandType == AccessLogic.Parameters.oidCommandsReadConfig)
                        {
                        }
                        else if (commandType == AccessLogic.Parameters.oidCommandsReadSystemInfo)
                        {
                        }
                        else if (commandType == AccessLogic.Parameters.oidCommandsSendUser)
                        {
                            try
                            {
                                // The command holds eight pipe-separated fields: user number,
                                // enabled, card, fingerprint, face, password, time-zone value and
                                // source mode. Booleans must read "true" or "false" in any letter
                                // case; a "1" throws FormatException, which this local try catches
                                // and logs, leaving success 0. Example:
                                // "15|true|true|false|false|true|99|0" sends user 15 through
                                // SetVisitorDevice because the time-zone field is 99.
                                string[] param = command.Split('|');
                                int userNumber = Convert.ToInt32(param[0]);
                                bool enabled = Convert.ToBoolean(param[1]);
                                bool hasRFID = Convert.ToBoolean(param[2]);
                                bool hasFingerPrint = Convert.ToBoolean(param[3]);
                                bool hasFace = Convert.ToBoolean(param[4]);
                                bool hasPassword = Convert.ToBoolean(param[5]);
                                int useTz = Convert.ToInt32(param[6]);
                                int sourcemode = Convert.ToInt32(param[7]);

                                if (userNumber != 0)
                                {
                                    bool status = false;
                                    // 99 in the time-zone field selects the visitor write. Any
                                    // other value, including 0, writes an employee and passes that
                                    // value on as useTz.
                                    if (useTz == 99)
                                    {
                                        status = _deviceManager.SetVisitorDevice(idDevices,
                                                                            userNumber,
                                                                            enabled,
                                                                            hasRFID,
                                                                            hasFingerPrint,
                                                                            hasFace,
                                                                            hasPassword,
                                                                            useTz,
                                                                            sourcemode);
                                    }
                                    else
                                    {
                                        status = _deviceManager.SetUserDevice(idDevices,
                                                                                    userNumber,
                                                                                    enabled,
                                                                                    hasRFID,
                                                                                    hasFingerPrint,
                                                                                    hasFace,
                                                                                    hasPassword,
                                                                                    useTz,
                                                                                    sourcemode);
                                    }
                                    if (status)
                                        success = 1;
                                }

                            }
                            catch (Exception e)
                            {
                                _acTrack.AccessLogger.Error("Error send user to device!", e);
                            }
                        }
                        else if (commandType == AccessLogic.Parameters.oidCommandsSetAccessTime)
                        {
                        }
                        else if (commandType == AccessLogic.Parameters.oidCommandsSetClockTime)
                        {
                        }
                        else if (commandType == AccessLogic.Parameters.oidCommandsSetDeviceSchedule)
                        {
                        }
                        else if (commandType == AccessLogic.Parameters.oidCommandsSetEvents)
                        {
                        }
                        else if (commandType == AccessLogic.Parameters.oidCommandsSetInbioData)
                        {
                        }
                        else if (commandType == AccessLogic.Parameters.oidCommandsSetMulticard)
                        {
                        }
                        else if (commandType == AccessLogic.Parameters.oidCommandsSetParameters)
                        {
                        }
                        else if (commandType == AccessLogic.Parameters.oidCommandsSetSchedule)
                        {
                        }
                        else if (commandType == AccessLogic.Parameters.oidCommandsSetSystemInfo)
                        {
                        }
                        else if (commandType == AccessLogic.Parameters.oidCommandsSetUserSchedule)
                        {
                        }
                        // Every row that got this far is written back, including types whose
                        // branch is empty; those are recorded with success 0 and an empty error.
                        t.UpdateCommand(idCommandsDevices, success, error, msg);
                    }
                }
            }
            catch (System.Exception e)
            {
                // Logs the failure for the batch; rows after the failing one stay pending for the
                // next call.
                _acTrack.AccessLogger.Error("CheckCommands " + e);
            }
        }

        /// <summary>
        /// Creates an employee from device data and attaches its biometrics, card and device link.
        /// AddOrUpdateEmployee receives the number, name, password and enable flag from the device,
        /// and fixed defaults for the rest, such as the configured department, city, country and
        /// nationality oids and a birth date twenty years before now. Ids "-1" through "-7" count
        /// as failure, and nothing else is written; otherwise the method returns true after adding
        /// the device link.
        /// </summary>
        private bool AddNewEmployeeData(int number, string name, string password, bool hasFingerPrint, bool hasCard, DataTable dtFingers, string cardData, AccessLogic.AccessDevices.Devices.DeviceType devType, string idDevice, bool enable, int rfidCustomID, bool hasFace, object faceData, string numberIntegration)
        {
            DataTable dtFaces = new DataTable();
            Employees e = new Employees();
            Cards c = new Cards();
            FingerPrints fp = new FingerPrints();
            Faces f = new Faces();

            ArrayList userFingers = new ArrayList();
            ArrayList userFaces = new ArrayList();

            string idEmployee = e.AddOrUpdateEmployee(number,
                                                        name,
                                                        0,
                                                        DateTime.Now.AddYears(-20),
                                                        Parameters.oidDepartment,
                                                        "-1",
                                                        "-1",
                                                        DateTime.Now,
                                                        Parameters.oidCity,
                                                        "-1",
                                                        Parameters.oidCountry,
                                                        DateTime.Now,
                                                        Parameters.oidNationality,
                                                        string.Empty,
                                                        string.Empty,
                                                        string.Empty,
                                                        Parameters.oidCity,
                                                        Parameters.oidCountry,
                                                        string.Empty,
                                                        string.Empty,
                                                        string.Empty,
                                                        string.Empty,
                                                        string.Empty,
                                                        password,
                                                        string.Empty,
                                                        string.Empty,
                                                        string.Empty,
                                                        string.Empty,
                                                        string.Empty,
                                                        string.Empty,
                                                        enable,
                                                        string.Empty,
                                                        "-1",
                                                        true,
                                                        "-1",
                                                        string.Empty,
                                                        enable,
                                                        DateTime.Now,
                                                        false,
                                                        false);

            if (idEmployee != "-1" && idEmployee != "-2" && idEmployee != "-3" && idEmployee !="-4" && idEmployee!="-5" && idEmployee!="-6" && idEmployee != "-7")
            {
                if (hasFingerPrint)
                {
                    // Fingerprints are replaced only when the device data yields at least one
                    // template. Existing prints of the same template type are deleted first, then
                    // each new one is inserted; an empty list leaves the stored prints untouched.
                    userFingers = fp.BuildFingerPrintsList(idEmployee, dtFingers, devType);

                    if (userFingers.Count > 0)
                    {
                        FingerPrints.FPrintType fingerPrintType = Devices.GetFingerPrintType(devType);

                        string fingerPrintTypeOid = Parameters.oidFingerPrintTypeZK;

                        // Maps the template family to its oid; any family without its own case
                        // keeps the same oid as the initial value.
                        switch (fingerPrintType)
                        {
                            case FingerPrints.FPrintType.Anviz:
                                fingerPrintTypeOid = Parameters.oidFingerPrintTypeAnviz;
                                break;
                            case FingerPrints.FPrintType.Suprema:
                                fingerPrintTypeOid = Parameters.oidFingerPrintTypeSuprema;
                                break;
                            case FingerPrints.FPrintType.ZK:
                                fingerPrintTypeOid = Parameters.oidFingerPrintTypeZK;
                                break;
							default:
                                fingerPrintTypeOid = Parameters.oidFingerPrintTypeZK;
                                break;
                        }

                        fp.DelAllEmployeeFingerPrint(idEmployee, fingerPrintTypeOid);

                        for (int finger = 0; finger < userFingers.Count; finger++)
                        {
                            ((FingerPrints)userFingers[finger]).AddFingerPrintToDB();
                        }
                    }
                }

                if (hasCard)
                {
                    // All of the employee's cards are deleted before the device card is added, so
                    // the device card replaces any earlier ones.
                    e.DelAllEmployeeRfidCards(idEmployee);
                    // The number is read back from the stored record rather than taken from the
                    // parameter; dtEmployee must contain a row, or Rows[0] throws.
                    DataTable dtEmployee = e.GetEmployee(idEmployee, false);
                    int employeeNumber = Convert.ToInt32(dtEmployee.Rows[0]["number"].ToString());

                    string idDeviceType = getidDeviceType(devType);

                    // cardData is passed as both card values. For the caller in CheckCommands,
                    // numberIntegration holds the original card text when conversion ran and an
                    // empty string otherwise.
                    c.AddRFID_Card(employeeNumber, cardData, true, idDeviceType, cardData, 0, rfidCustomID, numberIntegration);
                }

                if (hasFace)
                {
                    // faceData is typed object so that null is allowed: null becomes an empty
                    // table, while any value that is not a DataTable throws on the cast.
                    if (faceData == null)
                        dtFaces = new DataTable();
                    else
                        dtFaces = (DataTable)faceData;

                    userFaces = f.BuildFaceList(idEmployee, dtFaces, devType);

                    if (userFaces.Count > 0)
                    {
                        // Stored faces are deleted only when the new list is non-empty, so an
                        // empty face table keeps the old ones.
                        f.DelAllEmployeeFace(idEmployee);

                        for (int face = 0; face < userFaces.Count; face++)
                        {
                            ((Faces)userFaces[face]).AddFaceToDB();
                        }
                    }
                }

                Devices d = new Devices();
                // AddUserToDevice takes the device id first and the employee id second; the
                // visitor variant below takes them in the opposite order.
                d.AddUserToDevice(idDevice, idEmployee);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Visitor counterpart of AddNewEmployeeData, in which only "-1" from AddOrUpdateVisitor
        /// counts as failure. Fingerprints are inserted without deleting earlier ones. The card
        /// goes through a card requisition valid for five years instead of the employee card table,
        /// and faces follow the same replace-if-non-empty rule.
        /// </summary>
        private bool AddNewVisitorData(int number, string name, string password, bool hasFingerPrint, bool hasCard, object fingerData, string cardData, AccessLogic.AccessDevices.Devices.DeviceType devType, string idDevice, bool enable, bool hasFace, object faceData)
        {
            DataTable dtFingers = new DataTable();
            Visitors v = new Visitors();
            Cards c = new Cards();
            FingerPrints fp = new FingerPrints();

            ArrayList userFingers = new ArrayList();
            DataTable dtFaces = new DataTable();
            Faces f = new Faces();
            ArrayList userFaces = new ArrayList();

            // The visitor record is filled with defaults: the current user's id from _acTrack, the
            // configured document and card-profile oids, blank text fields, and the current time
            // for the date fields except one set to yesterday.
            string idVisitor = v.AddOrUpdateVisitor(number,
                                        name,
                                        string.Empty,
                                        string.Empty,
                                        Parameters.oidDocuments,
                                        string.Empty,
                                        string.Empty,
                                        string.Empty,
                                        enable,
                                        true,
                                        _acTrack.Users.IdUser,
                                        true,
                                        0,
                                        "-1",
                                        Parameters.oidCardProfile,
                                        0,
                                        DateTime.Now.AddDays(-1),
                                        "",
                                        "",
                                        "",
                                        "",
                                        "",
                                        "",
                                        "",
                                        "",
                                        "",
                                        "",
                                        DateTime.Now,
                                        "",
                                        "",
                                        "",
                                        "",
                                        "",
                                        "",
                                        "",
                                        "",
                                        DateTime.Now,
                                        DateTime.Now,
                                        DateTime.Now,
                                        "",
                                        false,
                                        false);

            if (idVisitor != "-1")
            {
                if (hasFingerPrint)
                {
                    if (fingerData == null)
                        dtFingers = new DataTable();
                    else
                        dtFingers = (DataTable)fingerData;

                    userFingers = fp.BuildFingerPrintsList(idVisitor, dtFingers, devType);

                    for (int finger = 0; finger < userFingers.Count; finger++)
                    {
                        ((FingerPrints)userFingers[finger]).AddVisitorFingerPrintToDB();
                    }
                }

                if (hasCard)
                {
                    CardRequisition cr = new CardRequisition();

                    string idDeviceType = getidDeviceType(devType);

                    // Example: a card read today gets a requisition dated now that ends five years
                    // later; cardData is passed as both card values.
                    cr.AddVisitorRFIDcardRequisition(cardData, DateTime.Now, idVisitor, idDeviceType, cardData, 0, DateTime.Now.AddYears(5));
                }

                if (hasFace)
                {
                    if (faceData == null)
                        dtFaces = new DataTable();
                    else
                        dtFaces = (DataTable)faceData;

                    userFaces = f.BuildFaceList(idVisitor, dtFaces, devType);

                    if (userFaces.Count > 0)
                    {
                        // Faces are cleared through DelAllEmployeeFace using the visitor id.
                        f.DelAllEmployeeFace(idVisitor);

                        for (int face = 0; face < userFaces.Count; face++)
                        {
                            ((Faces)userFaces[face]).AddFaceToDB();
                        }
                    }
                }

                Devices d = new Devices();
                // The link uses the IdVisitors property of v rather than the returned idVisitor,
                // and passes the visitor id before the device id.
                d.AddVisitorToDevice(v.IdVisitors, idDevice);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Refreshes an existing employee from device data and always returns true. Unlike
        /// AddNewEmployeeData, stored fingerprints of the template type are deleted whenever
        /// hasFingerPrint is set, even when the device supplies no templates, so an empty finger
        /// table clears them.
        /// </summary>
        private bool UpdateEmployeeIDData(string idEmployee, string password, bool hasFingerPrint, bool hasCard, object fingerData, string cardData, AccessLogic.AccessDevices.Devices.DeviceType devType, string idDevice, int rfidCustomID, bool hasFace, object faceData, string numberIntegration)
        {
            Employees e = new Employees();
            e.UpdateEmployeePassword(idEmployee, password);

            DataTable dtFingers = new DataTable();
            FingerPrints fp = new FingerPrints();
            ArrayList userFingers = new ArrayList();

            Cards c = new Cards();

            DataTable dtFaces = new DataTable();
            Faces f = new Faces();
            ArrayList userFaces = new ArrayList();

            e.UpdateEmployeePassword(idEmployee, password);

            if (hasFingerPrint)
            {
                if (fingerData == null)
                    dtFingers = new DataTable();
                else
                    dtFingers = (DataTable)fingerData;

                FingerPrints.FPrintType fingerPrintType = Devices.GetFingerPrintType(devType);

                string fingerPrintTypeOid = Parameters.oidFingerPrintTypeZK;

                switch (fingerPrintType)
                {
                    case FingerPrints.FPrintType.Anviz:
                        fingerPrintTypeOid = Parameters.oidFingerPrintTypeAnviz;
                        break;
                    case FingerPrints.FPrintType.Suprema:
                        fingerPrintTypeOid = Parameters.oidFingerPrintTypeSuprema;
                        break;
                    case FingerPrints.FPrintType.ZK:
                        fingerPrintTypeOid = Parameters.oidFingerPrintTypeZK;
                        break;
                    default:
                        fingerPrintTypeOid = Parameters.oidFingerPrintTypeZK;
                        break;
                }

                fp.DelAllEmployeeFingerPrint(idEmployee, fingerPrintTypeOid);

                userFingers = fp.BuildFingerPrintsList(idEmployee, dtFingers, devType);

                for (int finger = 0; finger < userFingers.Count; finger++)
                {
                    ((FingerPrints)userFingers[finger]).AddFingerPrintToDB();
                }
            }

            // Card handling matches AddNewEmployeeData: existing cards are removed, the number is
            // read back, and the device card is added with numberIntegration.
            if (hasCard)
            {
                e.DelAllEmployeeRfidCards(idEmployee);
                DataTable dtEmployee = e.GetEmployee(idEmployee, false);
                int number = Convert.ToInt32(dtEmployee.Rows[0]["number"].ToString());

                string idDeviceType = getidDeviceType(devType);

                c.AddRFID_Card(number, cardData, true, idDeviceType, cardData, 0, rfidCustomID, numberIntegration);
            }
            
            if (hasFace)
            {
                if (faceData == null)
                    dtFaces = new DataTable();
                else
                    dtFaces = (DataTable)faceData;

                userFaces = f.BuildFaceList(idEmployee, dtFaces, devType);

                if (userFaces.Count > 0)
                {
                    f.DelAllEmployeeFace(idEmployee);

                    for (int face = 0; face < userFaces.Count; face++)
                    {
                        ((Faces)userFaces[face]).AddFaceToDB();
                    }
                }
            }

            // The device link is re-added for this device; in CheckCommands,
            // DeleteAllUsersInDevice removed it just before the import loop.
            Devices d = new Devices();
            d.AddUserToDevice(idDevice, idEmployee);

            return true;
        }

        /// <summary>
        /// Refreshes an existing visitor and always returns true. The password goes through
        /// UpdateVisitor, and fingerprints of the template type are deleted and re-added as in the
        /// employee update, using the visitor-specific calls.
        /// </summary>
        private bool UpdateVisitorIDData(string idVisitor, string password, bool hasFingerPrint, bool hasCard, object fingerData, string cardData, AccessLogic.AccessDevices.Devices.DeviceType devType, string idDevice, bool hasFace, object faceData)
        {
            DataTable dtFingers = new DataTable();
            ArrayList userFingers = new ArrayList();
            FingerPrints fp = new FingerPrints();
            Visitors v = new Visitors();

            DataTable dtFaces = new DataTable();
            Faces f = new Faces();
            ArrayList userFaces = new ArrayList();

            v.UpdateVisitor(idVisitor, password);

            if (hasFingerPrint)
            {
                if (fingerData == null)
                    dtFingers = new DataTable();
                else
                    dtFingers = (DataTable)fingerData;

                FingerPrints.FPrintType fingerPrintType = Devices.GetFingerPrintType(devType);

                string fingerPrintTypeOid = Parameters.oidFingerPrintTypeZK;

                switch (fingerPrintType)
                {
                    case FingerPrints.FPrintType.Anviz:
                        fingerPrintTypeOid = Parameters.oidFingerPrintTypeAnviz;
                        break;
                    case FingerPrints.FPrintType.Suprema:
                        fingerPrintTypeOid = Parameters.oidFingerPrintTypeSuprema;
                        break;
                    case FingerPrints.FPrintType.ZK:
                        fingerPrintTypeOid = Parameters.oidFingerPrintTypeZK;
                        break;
					default:
                        fingerPrintTypeOid = Parameters.oidFingerPrintTypeZK;
                        break;
                }

                fp.DelVisitorFingerPrint(idVisitor, fingerPrintTypeOid);

                userFingers = fp.BuildFingerPrintsList(idVisitor, dtFingers, devType);

                for (int finger = 0; finger < userFingers.Count; finger++)
                {
                    ((FingerPrints)userFingers[finger]).AddVisitorFingerPrintToDB();
                }
            }

            if (hasCard)
            {
                CardRequisition cr = new CardRequisition();

                // When the card on record differs from cardData, each row from
                // GetAllVisitorsUnreturnedCard is passed to ReturnCard with this visitor's id and
                // that row's requisition id before the new card is issued. When the cards match,
                // nothing is returned, but a new requisition is still added below.
                if (v.VisitorAlreadyHasCard(idVisitor) != cardData)
                {
                    Cards c = new Cards();
                    DataTable unreturnedCards = cr.GetAllVisitorsUnreturnedCard();

                    if (unreturnedCards != null && unreturnedCards.Rows.Count > 0)
                    {
                        foreach (DataRow dr in unreturnedCards.Rows)
                        {
                            string cardNumber = dr["cardNumber"].ToString();
                            string idUnreturnedCardRequisition = dr["idVisitorCardRequisition"].ToString();

                            c.ReturnCard(new ArrayList(), cardNumber, idVisitor, idUnreturnedCardRequisition);
                        }
                    }
                }

                // GetVisitorCurrentAcount is called on ac before ChargeVisitorCard reads ac.Credit
                // and ac.Debit, so this call must stay ahead of the charge.
                Acounts ac = new Acounts();
                ac.GetVisitorCurrentAcount(idVisitor);

                string idDeviceType = getidDeviceType(devType);

                string idVisitorCardRequisition = cr.AddVisitorRFIDcardRequisition(cardData, DateTime.Now, idVisitor, idDeviceType, cardData, 0, DateTime.Now.AddYears(5));

                // A requisition id of "-1" skips the update and the charge. Otherwise the charge
                // runs, and a new account with zero amounts and the current time is opened only if
                // the charge succeeds and the current account closes.
                if (idVisitorCardRequisition != "-1")
                {
                    cr.UpdateVisitorRfidCardRequisiton(idVisitorCardRequisition, idVisitor);

                    if (cr.ChargeVisitorCard(ac.Credit, ac.Debit, idVisitorCardRequisition))
                    {
                        if (ac.CloseCurrentAcount(idVisitor))
                            ac.AddAcount(idVisitor, 0, 0, string.Empty, DateTime.Now);
                    }
                }
            }

            if (hasFace)
            {
                if (faceData == null)
                    dtFaces = new DataTable();
                else
                    dtFaces = (DataTable)faceData;

                userFaces = f.BuildFaceList(idVisitor, dtFaces, devType);

                if (userFaces.Count > 0)
                {
                    f.DelAllEmployeeFace(idVisitor);

                    for (int face = 0; face < userFaces.Count; face++)
                    {
                        ((Faces)userFaces[face]).AddFaceToDB();
                    }
                }
            }

            Devices d = new Devices();
            d.AddVisitorToDevice(idVisitor, idDevice);

            return true;
        }

        /// <summary>
        /// Translates the record-layer DeviceType into the device-type oid stored with cards. The
        /// result starts as the generic oidDevicesType, which is also what Unknown, the five cases
        /// that only break, and any value without a case return.
        /// </summary>
        private string getidDeviceType(AccessLogic.AccessDevices.Devices.DeviceType devType)
        {
            string idDeviceType = DeviceConnections.DeviceConnection.oidDevicesType;
            switch (devType)
            {
                case AccessLogic.AccessDevices.Devices.DeviceType.Anviz: 
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeAnviz;
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.AnviziT50: 
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeAnvizT50; 
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.AnvizUSB: 
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeAnvizUSB; 
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.AnvizT58: 
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeT58; 
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.GPRS: 
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeGPRS; 
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.iClock: 
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeZKiClock; 
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.Innocomp: 
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeIngecom; 
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.Kimaldi: 
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeKimaldi; 
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.KimaldiBiomax2: 
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeKimaldiBiomax2; 
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.MarktraceNew: 
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeMarkTraceNew; 
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.TimeTrack_MobileTerminal: 
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeTimeTrackMobile; 
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.Promag: 
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypePromagUSB; 
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.BioStation: 
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeSupremaBiostation; 
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.BioLite: 
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeSupremaBiolite; 
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.SupremaUSB: 
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeSupremaUSB; 
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.BioEntry: 
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeSupremaBioEntry; 
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.BioEntryW: 
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeSupremaBioEntryW; 
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.Biostation2: 
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeSupremaBiostation2; 
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.DStation:
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeSupremaDStation;
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.FaceStation:
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeSupremaFacestation;
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.XPass: 
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeSupremaXPass; 
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.XPassSlim: 
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeSupremaXPassSlim;
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.XStation:
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeSupremaXStation;
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.T53: 
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeT53; 
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.TA50: 
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeTA50; 
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.Unknown: 
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesType; 
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.ZKFingerBioMatrix: 
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeZKBio; 
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.ZKFingerBioRFID: 
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeZKRFID; 
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.ZKFingerXVScan: 
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeZKBioRFID; 
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.ZKFingerUSBv910: 
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeZKUSBv9;
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.ZKFingerUSBv10:
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeZKUSBv10;
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.ZKFingerC3v10:
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeZKC3;
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.ZKiFace002: 
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeZKiFace; 
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.ZKInbio460: 
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeZKInbio; 
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.ZKWorkCodeAnalyser: 
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeZKWorkCode; 
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.SupremaSFR410:
                    idDeviceType = DeviceConnections.DeviceConnection.oidDevicesTypeSuprema2; 
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.Pegasus400:
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.MarktraceNew2:
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.MarktraceOld:
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.TimetrackProV8:
                    break;
                case AccessLogic.AccessDevices.Devices.DeviceType.TimetrackProV4:
                    break;
            }


            return idDeviceType;
        }

        /// <summary>
        /// Handles Ack commands. Each command string is a number passed to GrantAccessDevice for
        /// its device, and the row is marked success 1 with empty texts whatever the grant does. A
        /// non-numeric command throws to the catch, leaving that row and the rest of the batch
        /// unprocessed.
        /// </summary>
        public void CheckGrant()
        {
            try
            {
                AllAuxTables t = new AllAuxTables();
                DataTable dtCommands = t.GetCommands(AllAuxTables.CommandType.Ack, DateTime.MinValue, DateTime.MinValue);
                if (dtCommands != null && dtCommands.Rows.Count > 0)
                {
                    for (int index = 0; index < dtCommands.Rows.Count; index++)
                    {
                        string idCommandsDevices = dtCommands.Rows[index]["idCommandsDevices"].ToString();
                        string idDevices = dtCommands.Rows[index]["idDevices"].ToString();
                        string command = dtCommands.Rows[index]["command"].ToString();
                        
                        int accNumber = Convert.ToInt32(command);
                        _deviceManager.GrantAccessDevice(idDevices, accNumber);

                        t.UpdateCommand(idCommandsDevices, 1, "", "");
                    }
                }
            }
            catch (Exception e)
            {
                _acTrack.AccessLogger.Error("CheckGrant " + e);
            }
        }

        /// <summary>
        /// Delegates the device check to whichever device manager is current, so after a rebuild it
        /// reaches the new instance.
        /// </summary>
        public void CheckDevices()
        {
            _deviceManager.CheckDevices();
        }
        #endregion
    }
}
