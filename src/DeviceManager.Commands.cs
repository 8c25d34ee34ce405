/*
 * Pushes commands from the manager to the access-control terminals in the device collections and
 * pulls data back from them. Most public methods look up a DeviceConnection by id and return a
 * failure value when the id is unknown or the link is down. They call
 * UpdateDeviceLastCommunication before talking to a connected terminal. SetUserSchedule,
 * DeleteAdmin and DeleteUsers wrap their writes in EnableDevice(false) and EnableDevice(true).
 * Schedules are built from database entities (employees, cards, fingerprints, time zones) before
 * they are sent, and offline log records are copied into the MovimentsFromDevice table through
 * batched SQL whose text values pass through EscapeSqlValue.
 */
using System;
using System.Collections.Generic;
using DeviceConnections;
using AccessLogic.AccessDevices;
using AccessLogic.AccessEntities;
using System.Data;
using System.Collections;
using log4net;

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        /// <summary>
        /// Sends one employee's schedule to every enabled time-zone device and returns the ids of
        /// devices whose write reported failure. A skipped device (not a time-zone device,
        /// disabled, or not connected) keeps ret true and is not listed, so an empty list does not
        /// prove that every terminal received the data. Exceptions raised during a device write are
        /// not caught here: the finally re-enables that terminal and the exception leaves the
        /// method, so later devices are not visited.
        /// </summary>
        public List<string> SetUserSchedule(String idTimezone, String idEmployee)
        {
            List<String> notAdded = new List<string>();

            Visitors visitor = new Visitors();

            DeviceRestrictTimezone drt = new DeviceRestrictTimezone();

            // Cleared for each device and filled with exactly one entry, the NumberTimeZones of
            // the resolved zone. The full-record branch reads index 0, and the SetUserTZ branch
            // passes the whole list.
            ArrayList timeZoneNumbers = new ArrayList();
            // The loop reloads at for every qualifying device before reading it, so no device's
            // value depends on this first load.
            AccessLogic.AccessEntities.AccessTimeZone at = new AccessLogic.AccessEntities.AccessTimeZone();
            at.LoadAccessTimeZone(idTimezone);

            foreach (string iddevice in _acTrack.Devs.AllDevices.Keys)
            {
                bool ret = true;
                DeviceConnection dc = (DeviceConnection)_acTrack.Devs.AllDevices[iddevice];
                if (_acTrack.Devs.IsTimeZoneDevice(dc) && dc.Enable)
                {
                    timeZoneNumbers.Clear();
                    string idTimeZonesDevice = drt.GetFirstDeviceRestrictTimezone(dc.IdDevice);
                    // A device with its own restricting time zone ("0" and "-1" mean none)
                    // overrides the requested one; the others get idTimezone.
                    if (idTimeZonesDevice != "0" && idTimeZonesDevice != "-1")
                    {
                        at.LoadAccessTimeZone(idTimeZonesDevice);
                        timeZoneNumbers.Add(at.NumberTimeZones);
                    }
                    else
                    {
                        at.LoadAccessTimeZone(idTimezone);
                        timeZoneNumbers.Add(at.NumberTimeZones);
                    }

                    // These models are initialised through InitSDK before the Connected check.
                    // Biostar2 takes the full-record path below but is not in this list, so it is
                    // not initialised here.
                    if (dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.U16 ||
                      dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MF ||
                      dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MA300_STAND ||
                      dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MA100_HID ||
                      dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MB10 ||
                      dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MB160 ||
                      dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MB360 ||
                      dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.VP ||
                      dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.TC_500 ||
                      dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.X990)
                    {
                        dc.InitSDK();
                    }

                    // If the link is still down after initialisation, nothing is written and the
                    // device is treated as successful.
                    if (dc.Connected)
                    {
                        UpdateDeviceLastCommunication(dc.IdDevice);

                        // The terminal is disabled during the write and re-enabled afterwards, also
                        // when the write throws, so users can't verify against half-written data.
                        dc.EnableDevice(false);
                        try
                        {
                            Employees employee = new Employees();

                            // Rows[0] is read without checking the row count. An unknown employee
                            // throws here; the finally re-enables the terminal and the exception
                            // leaves the method.
                            DataTable dtEmployeesFromDB = employee.GetEmployee(idEmployee, false);
                            int emplNum = Convert.ToInt32(dtEmployeesFromDB.Rows[0]["number"]);
                            String emplName = dtEmployeesFromDB.Rows[0]["name"].ToString();
                            String emplPassword = dtEmployeesFromDB.Rows[0]["password"].ToString();

                            // emplcardNumberOwn is always sent as 0. emplCardNumber and
                            // emplCustomid stay 0 unless an active card row is found below.
                            int emplcardNumberOwn = 0;
                            UInt32 emplCardNumber = 0;
                            int emplCustomid = 0;

                            bool emplIsEnable = Convert.ToBoolean(dtEmployeesFromDB.Rows[0]["enable"]);
                            bool accessGranted = Convert.ToBoolean(dtEmployeesFromDB.Rows[0]["hasAccess"]);

                            // Models in this list receive the complete record (name, password,
                            // access flag, card, fingerprint templates and time zone) in one call.
                            // Any other time-zone device receives only its time-zone list through
                            // SetUserTZ.
                            if (dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.U16 ||
                                dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MF ||
                                dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.TC_500 ||
                                dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MA300_STAND ||
                                dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MA100_HID ||
                                dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MB10 ||
                                dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MB160 ||
                                dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.MB360 ||
                                dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.VP ||
                                dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.X990 ||
                                dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.Biostar2)
                            {
                                AccessLogic.AccessEntities.Cards ccDB = new Cards();
                                DataTable dtEmpCardsDB = ccDB.GetEmployeeRFID_Card(idEmployee);

                                // A null card table or one with no rows leaves the card number and
                                // customID at 0, so the user is sent without a card.
                                if ((dtEmpCardsDB != null) && (dtEmpCardsDB.Rows.Count > 0))
                                {
                                    bool emplHasActiveCards = HasEmployeeActiveCard(dtEmpCardsDB);

                                    if (emplHasActiveCards)
                                    {
                                        // The first active card row is sent.
                                        DataRow activeCard = dtEmpCardsDB.Select("active = True")[0];
                                        emplCardNumber = Convert.ToUInt32(activeCard["number"]);
                                        emplCustomid = Convert.ToInt32(activeCard["customID"]);
                                    }
                                }

                                FingerPrints fp = new FingerPrints();
                                DataTable dtFP = fp.GetEmployeeFingerPrint(idEmployee);
                                // A null fingerprint result is replaced by an empty table so that
                                // the filter call always gets a table. The template count sent to
                                // the device is the size of the filtered list.
                                if (dtFP == null)
                                {
                                    dtFP = new DataTable();
                                }

                                ArrayList fingerPrintdata = fp.GetFilteredFingerPrintsList(dtFP, dc.DeviceType, idEmployee);
                                // A password that does not parse as an int leaves pass at -1. For
                                // example, "1234" sends 1234, while "" or "ab12" sends -1.
                                int pass = -1;

                                try
                                {
                                    pass = Convert.ToInt32(emplPassword);
                                }
                                catch
                                {
                                    // ignored
                                }

                                // The Inem conversion applies only to non-visitors. The visitor
                                // check uses the number as stored in the database, before any
                                // conversion.
                                if(_acTrack.Param.InemConverter && !visitor.IsVisitor(emplNum))
                                {
                                    emplNum = AccessLogic.AccessCore.CommonMethods.ConvertInemToDeviceNumber(emplNum);
                                }
                                // 0x300 (768) is the per-template size passed to
                                // FingerprintsToBytes along with the template list.
                                int templateSize = 0x300;
                                int vtz = Convert.ToInt32(timeZoneNumbers[0]);
                                // A zone number of 1 is sent as 0xFF (255); any other number is
                                // sent unchanged, so 3 stays 3.
                                if (vtz == 1)
                                {
                                    vtz = 0xFF;
                                }

                                // A false answer from the device puts this device id into notAdded
                                // after the branches close.
                                ret = dc.SetCompleteUserInfo(emplNum, emplName, pass, accessGranted, emplcardNumberOwn, emplCardNumber, fingerPrintdata.Count, FingerprintsToBytes(fingerPrintdata, templateSize), emplCustomid, vtz, new byte[0]);
                            }
                            else
                            {
                                if (_acTrack.Param.InemConverter && !visitor.IsVisitor(emplNum))
                                {
                                    emplNum = AccessLogic.AccessCore.CommonMethods.ConvertInemToDeviceNumber(emplNum);
                                }
                                // The same visitor check and Inem conversion as above apply before
                                // the bare time-zone list is sent.
                                ret = dc.SetUserTZ(emplNum, timeZoneNumbers);
                            }
                        }
                        finally
                        {
                            dc.EnableDevice(true);
                        }
                    }
                }

                if (!ret)
                    notAdded.Add(iddevice);
            }
            return notAdded;
        }

        /// <summary>
        /// Returns the result of Disconnect for a known, connected device. In the other cases it
        /// returns false with an operator message. The message stays empty whenever Disconnect
        /// itself ran, and only the unknown-id case is logged.
        /// </summary>
        public bool DisconnectDevice(string idDevice, out string message)
        {

            message = "";
            //close connection with device
            if (_deviceList.ContainsKey(idDevice))
            {
                DeviceConnection dc = (DeviceConnection)_deviceList[idDevice];
                if (dc.Connected)
                {
                    UpdateDeviceLastCommunication(idDevice);
                    return dc.Disconnect();
                }
                else
                    message = "O terminal não se encontra conectado";
            }
            else
            {
                _acTrack.AccessLogger.Warn("TCP disconnect device ->  _deviceList dont contain idDevice : " + idDevice);
                message = "O terminal não foi encontrado na listagem";
            }
            return false;
        }

        /// <summary>
        /// Opens a relay on a connected device. The manual-closing flag is read from the devices
        /// table for this device, and -1 is passed as the last argument. A disconnected device is
        /// skipped without notice. Any exception, including the one an unknown id causes, is logged
        /// and swallowed, so the caller gets no failure signal.
        /// </summary>
        public void GrantAccessDevice(string idDevice, int relayNumber)
        {
            try
            {
                DeviceConnection dc = (DeviceConnection)_deviceList[idDevice];
                if (dc.Connected)
                {
                    UpdateDeviceLastCommunication(idDevice);
                    _acTrack.Devs.GrantAccess(idDevice, dc, relayNumber, Devices.IsManualClosing(_acTrack.Devs.DtDevices, dc.IdDevice), -1);
                }
            }
            catch (Exception e)
            {
                _acTrack.AccessLogger.Error("Error GrantAccessDevice!!!!", e);
            }
        }

        /// <summary>
        /// Downloads the device's stored log, copies recent records into MovimentsFromDevice,
        /// optionally clears the device log, and returns the rows the database now holds for this
        /// device. Real-time reads are stopped before the log is read and restarted at the end. If
        /// the copy throws, the raw device log is returned instead. An unknown or disconnected
        /// device returns an empty table.
        /// </summary>
        public System.Data.DataTable GetMovimentsOffLineDevice(string deviceID)
        {
            System.Data.DataTable dt = new DataTable();

            if (_deviceList.ContainsKey(deviceID))
            {
                DeviceConnection dc = (DeviceConnection)_deviceList[deviceID];
                if (dc.Connected)
                {
                    UpdateDeviceLastCommunication(deviceID);
                    dc.StopRealTimeReads();
                    dt = dc.GetGeneralLogData(false, DateTime.Now, DateTime.Now);
                    try
                    {                        
                        AccessLogic.AccessEntities.Moviments mov = new AccessLogic.AccessEntities.Moviments();
                        // Starting point used when the database has no stored movement for this
                        // device, so the whole device log falls inside the import window.
                        DateTime departureLastDateFromDevice = new DateTime(2000, 1, 1);
                        System.Data.DataTable departureLastMovimentsFromDevice = mov.GetMovimentsFromDevice(dc.IdDevice, false);
                        if (departureLastMovimentsFromDevice != null && departureLastMovimentsFromDevice.Rows.Count > 0)
                        {
                            try
                            {
                                // The last stored row is taken as the latest movement. A value
                                // that cannot be converted keeps the default and is logged only at
                                // debug level.
                                departureLastDateFromDevice = Convert.ToDateTime(departureLastMovimentsFromDevice.Rows[departureLastMovimentsFromDevice.Rows.Count - 1]["dwDate"]);
                            }
                            catch (Exception ex)
                            {
                                _acTrack.AccessLogger.Debug("", ex);
                            }
                        }

                        //proteger de atualizar do futuro
                        if (departureLastDateFromDevice > DateTime.Now)
                        {
                            departureLastDateFromDevice = DateTime.Now;
                        }
                        //ir atualizar 5 dias no passado
                        departureLastDateFromDevice = departureLastDateFromDevice.AddDays(-5);

                        // Worked example: if the latest stored movement is at 10:00 on day D,
                        // records after 10:00 on day D minus five are taken. The filter compares
                        // against a "yyyy-MM-dd HH:mm:ss" string, and the loop re-checks each row
                        // with a parsed DateTime before adding it.
                        DataRow[] movimentFromDeviceOffline = dt.Select(string.Format("dwDate > '{0}'", departureLastDateFromDevice.ToString("yyyy-MM-dd HH:mm:ss")));
                        // Every batch starts with SET DATEFORMAT ymd so SQL Server reads the
                        // 'yyyy-MM-dd HH:mm:ss' literals as year-month-day.
                        string sqlInsertQuery = @"SET DATEFORMAT ymd ";
                        int rows = 0;
                        foreach (DataRow dataRow in movimentFromDeviceOffline)
                        {
                            if (Convert.ToDateTime(dataRow["dwDate"]) > departureLastDateFromDevice)
                            {
                                _acTrack.AccessLogger.Debug(string.Format("dwEnrollNumber: {0}, dwVerifyMode: {1}, dwInOUTMode: {2}, dwWorkCode: {3}, dwDate: {4}, doorID: {5}, tnaEvent: {6}, eventType: {7} ",
                                dataRow["dwEnrollNumber"].ToString(), dataRow["dwVerifyMode"].ToString(), dataRow["dwInOUTMode"].ToString(), dataRow["dwWorkCode"].ToString(),
                                Convert.ToDateTime(dataRow["dwDate"]).ToString("yyyy-MM-dd HH:mm:ss.fff"), dataRow["doorID"].ToString(), dataRow["tnaEvent"].ToString(), dataRow["eventType"].ToString()));
                                // Each record becomes an if-not-exists INSERT keyed on all nine
                                // device fields, so re-reading the overlapping five-day window
                                // adds no duplicates. Text values go through EscapeSqlValue and
                                // dates are formatted. imported is written as 0 and createdAt as
                                // the current time.
                                sqlInsertQuery += string.Format(@"
if not exists (select * from MovimentsFromDevice WHERE [idDevices] = '{0}' AND dwEnrollNumber = '{1}' AND dwVerifyMode = '{2}' AND dwInOUTMode = '{3}' AND dwWorkCode = '{4}' AND dwDate = '{5}' AND doorID = '{6}' AND tnaEvent = '{7}' AND eventType = '{8}')
INSERT INTO [MovimentsFromDevice] (idDevices, dwEnrollNumber, dwVerifyMode, dwInOUTMode, dwWorkCode, dwDate, doorID, tnaEvent, eventType, imported, createdAt) 
VALUES ('{0}', '{1}', '{2}', '{3}', '{4}', '{5}', '{6}', '{7}', '{8}', '{9}', '{10}');
", EscapeSqlValue(dc.IdDevice), EscapeSqlValue(dataRow["dwEnrollNumber"].ToString()), EscapeSqlValue(dataRow["dwVerifyMode"].ToString()), EscapeSqlValue(dataRow["dwInOUTMode"].ToString()), EscapeSqlValue(dataRow["dwWorkCode"].ToString()),
                                Convert.ToDateTime(dataRow["dwDate"]).ToString("yyyy-MM-dd HH:mm:ss"), EscapeSqlValue(dataRow["doorID"].ToString()), EscapeSqlValue(dataRow["tnaEvent"].ToString()), EscapeSqlValue(dataRow["eventType"].ToString()), 0, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                rows++;
                                // Statements are sent in batches of 100. For example, 250 new
                                // records run as 100, then 100, then 50 in the final call below.
                                if (rows == 100)
                                {
                                    mov.ExecuteQueries(sqlInsertQuery);
                                    sqlInsertQuery = @"SET DATEFORMAT ymd ";
                                    rows = 0;
                                }
                            }
                        }
                        // The final call always runs, even when it holds only the SET DATEFORMAT
                        // prefix. Only its return value decides whether the device log is cleared;
                        // results of the earlier 100-row batches are not checked.
                        if (mov.ExecuteQueries(sqlInsertQuery) >= 0)
                        {
                            // remove os dados do equipamento
                            if (dc.DeleteMovimentsAfterImport)
                            {
                                dc.ClearLog(false, DateTime.Now, DateTime.Now);
                            }
                        }                     

                        // From here on the returned table is the database view of this device's
                        // movements, not the raw device log.
                        dt = mov.GetMovimentsFromDevice(dc.IdDevice, true);
                    }
                    catch (Exception ex)
                    {
                        _acTrack.AccessLogger.Debug("", ex);
                    }
                    // Runs after both success and a caught failure, so real-time reads resume in
                    // both cases.
                    dc.StartRealTimeReads();


                }
            }

            return dt;
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a '...' SQL literal; for example,
        /// a'b becomes a''b. A null value becomes an empty string.
        /// </summary>
        private static string EscapeSqlValue(object value)
        {
            return value == null ? "" : value.ToString().Replace("'", "''");
        }

        /// <summary>
        /// Reads all user records from a connected device. import is set to true as soon as the
        /// device is known and connected, before the read, so it stays true even when the read
        /// throws and an empty table is returned. Each biometric flag is read in its own try, so a
        /// failed lookup turns off only that one kind of data.
        /// </summary>
        public System.Data.DataTable GetUsersOnDevice(string deviceID, int doorsInBio, out bool import )
        {
            
            import = false;
            System.Data.DataTable dtDevices = new DataTable();
            try
            {
                
                if (_deviceList.ContainsKey(deviceID))
                {
                    DeviceConnection dc = (DeviceConnection)_deviceList[deviceID];
                    if (dc.Connected)
                    {
                        UpdateDeviceLastCommunication(deviceID);
                        import = true;
                        Devices devices = new Devices();
                        bool getFingerPrints = false;
                        try
                        {
                            getFingerPrints = devices.IsGetFingerPrintsSet(devices.GetAllDevices(), deviceID);
                        }
                        catch (Exception ex)
                        {
                            _acTrack.AccessLogger.Error("error getFingerPrints: ", ex);
                        }
                        bool getFaces = false;
                        try
                        {
                            getFaces = devices.IsGetFacesSet(devices.GetAllDevices(), deviceID);
                        }
                        catch (Exception ex)
                        {
                            _acTrack.AccessLogger.Error("error getFace: ", ex);
                        }

                        bool getPalms = false;
                        try
                        {
                            getPalms = devices.IsGetPalmSet(devices.GetAllDevices(), deviceID);
                        }
                        catch (Exception ex)
                        {
                            _acTrack.AccessLogger.Error("error getPalm: ", ex);
                        }

                        // INBIO4 and INBIO8 use the door-based read, which takes doorsInBio and
                        // only the fingerprint flag; the face and palm flags are ignored for them.
                        if (dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.INBIO4 || dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.INBIO8)
                        {
                            dtDevices = dc.GetAllUserInfoInbioDoors(getFingerPrints, doorsInBio);
                        }
                        else
                        {
                            _acTrack.AccessLogger.Debug("getFingerPrints: " + getFingerPrints + "; getFace: " + getFaces);
                            dtDevices = dc.GetAllUserInfo(getFingerPrints, getFaces, getPalms);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("error GetUsersOnDevice: ", ex);
            }
            return dtDevices;
        }

        /// <summary>
        /// Reassigns the schedule of every user now stored on the device. It reads the users back,
        /// matches each enroll number to an employee, and sends the time zone through
        /// SetUserScheduleInDevice. Users with no matching employee are skipped. An unknown or
        /// disconnected device returns false, and a device with no users returns true without
        /// writing anything. This method does not call UpdateDeviceLastCommunication.
        /// </summary>
        public bool ChangeDeviceTimezone(string deviceID, string timezone)
        {
            string tz = timezone;
            Employees emp = new Employees();
            bool result = true;

            if (!_deviceList.ContainsKey(deviceID))
            {
                return false;
            }

            DeviceConnection dc = (DeviceConnection)_deviceList[deviceID];
            if (!dc.Connected)
            {
                return false;
            }

            // All three biometric flags are false because only the enroll numbers are needed to
            // find the employees.
            DataTable dt = dc.GetAllUserInfo(false, false, false);
            if (dt == null || dt.Rows.Count < 1)
            {
                return true;
            }

            foreach (DataRow row in dt.Rows)
            {
                var emplNum = Convert.ToInt32(row["dwEnrollNumber"]);
                DataTable dtEmp = emp.GetEmployeeFromNumber(emplNum, false);
                if (dtEmp != null && dtEmp.Rows.Count > 0)
                {
                    string idEmpl = dtEmp.Rows[0]["idEmployees"].ToString();
                    // tz is reset for each user so that one employee's resolved zone does not
                    // carry over to the next.
                    tz = timezone;
                    // For "0" or "-1" the employee's own time-zone row is looked up. If no row
                    // comes back, tz keeps the requested "0" or "-1".
                    if(tz == "0" || tz == "-1") //Colaborador | Default
                    {
                        DataTable dtEmplTz = emp.DB_GetEmployeeTimeZone(idEmpl);
                        if (dtEmplTz != null && dtEmplTz.Rows.Count > 0)
                        {
                            if (dtEmplTz.Rows[0]["idTimezones"] == null || dtEmplTz.Rows[0]["idTimezones"].ToString().Equals(""))
                            {
                                tz = dtEmp.Rows[0]["idEmployees"].ToString();
                            }
                            else
                            {
                                tz = dtEmplTz.Rows[0]["idTimezones"].ToString();
                            }
                        }
                    }
                        
                    // Every user is sent; one failure makes the result false.
                    result = SetUserScheduleInDevice(tz, idEmpl, deviceID) && result;
                }
            }

            return result;
        }

        /// <summary>
        /// Only a known, connected INBIO4 or INBIO8 device receives the parameter string and
        /// returns its answer; every other case returns false with no message.
        /// </summary>
        public bool ChangeInbioDeviceParameters(string deviceID, string value)
        {
            if (!_deviceList.ContainsKey(deviceID))
            {
                return false;
            } else
            {
                DeviceConnection dc = (DeviceConnection)_deviceList[deviceID];
                if (dc.DeviceType == DeviceConnection.DevicesType.INBIO8 || dc.DeviceType == DeviceConnection.DevicesType.INBIO4)
                {
                    if (dc.Connected)
                    {
                        UpdateDeviceLastCommunication(deviceID);
                        return dc.setInbioParameters(value);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the same device and connection checks as the other INBIO commands. strResult is set
        /// to "" first and filled through ref by the device call, so it holds device text only when
        /// that call ran.
        /// </summary>
        public bool AddInbioData(string deviceID, int type, string tableName, string data, string filter, string options, out string strResult)
        {
            strResult = "";
            if (!_deviceList.ContainsKey(deviceID))
            {
                return false;
            }
            else
            {
                DeviceConnection dc = (DeviceConnection)_deviceList[deviceID];
                if (dc.DeviceType == DeviceConnection.DevicesType.INBIO8 || dc.DeviceType == DeviceConnection.DevicesType.INBIO4)
                {
                    if (dc.Connected)
                    {
                        UpdateDeviceLastCommunication(deviceID);
                        return dc.InbioData(type, tableName, data, filter, options, ref strResult);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the same INBIO type and connection checks and passes value to the device unchanged.
        /// The device's answer is returned; every other case returns false.
        /// </summary>
        public bool AddInbioDeviceEvents(string deviceID, string value)
        {
            if (!_deviceList.ContainsKey(deviceID))
            {
                return false;
            }
            else
            {
                DeviceConnection dc = (DeviceConnection)_deviceList[deviceID];
                if (dc.DeviceType == DeviceConnection.DevicesType.INBIO8 || dc.DeviceType == DeviceConnection.DevicesType.INBIO4)
                {
                    if (dc.Connected)
                    {
                        UpdateDeviceLastCommunication(deviceID);
                        return dc.setInbioEvents(value);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Unlike the other INBIO commands, a device of another type counts as success and returns
        /// true with an explanatory message. Unknown, disconnected or failing INBIO devices return
        /// false with a message.
        /// </summary>
        public bool DeleteInbioDeviceEvents(string deviceID, string value, out string message)
        {
            bool ret = false;
            message = "";
            if (!_deviceList.ContainsKey(deviceID))
            {
                message = "O terminal não foi encontrado na listagem";
                return ret;
            }
            else
            {
                DeviceConnection dc = (DeviceConnection)_deviceList[deviceID];
                if (dc.DeviceType == DeviceConnection.DevicesType.INBIO8 || dc.DeviceType == DeviceConnection.DevicesType.INBIO4)
                {
                    if (dc.Connected)
                    {
                        UpdateDeviceLastCommunication(deviceID);
                        ret = dc.deleteInbioEvents(value);
                        if (!ret)
                        {
                            message = "Erro ao eliminar eventos";
                        }
                    }
                    else
                    {
                        message = "O terminal não se encontra conectado";
                        ret = false;
                    }
                }
                else
                {
                    message = "O terminal não é do tipo inbio/c3";
                    ret = true; //return sucess for non inbio devices
                }
            }

            return ret;
        }
        /// <summary>
        /// Clears the administrator records on a connected device. An exception is logged and
        /// swallowed, so the re-enable below still runs and the method returns false with an empty
        /// message.
        /// </summary>
        public bool DeleteAdmin(string deviceID, out string message)
        {
            message = "";
            if (!_deviceList.ContainsKey(deviceID))
            {
                message = "O terminal não foi encontrado na listagem";
                return false;
            }
            else
            {
                bool ret = false;
                DeviceConnection dc = (DeviceConnection)_deviceList[deviceID];
                if (dc.Connected)
                {
                    UpdateDeviceLastCommunication(deviceID);
                    dc.EnableDevice(false);
                    try
                    {
                        if (dc.ClearAdministrators())
                        {
                            ret = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        _acTrack.AccessLogger.Error("error DeleteUsers: " + ex.Message, ex);
                    }
                    dc.EnableDevice(true);
                }
                else
                {
                    message = "O terminal não se encontra conectado";
                }
                return ret;
            }
        }
        /// <summary>
        /// Removes one enroll number from the device. On success it also removes the matching
        /// device link in the database: the visitor link when the number belongs to a visitor, the
        /// employee link otherwise, each skipped when the id lookup returns "-1". RefreshData runs
        /// only after a successful delete. An exception after the device delete succeeded is logged
        /// and still returns true.
        /// </summary>
        public bool DeleteUsers(string deviceID, int number, out string message)
        {
            message = "";
            if (!_deviceList.ContainsKey(deviceID))
            {
                message = "O terminal não foi encontrado na listagem";
                return false;
            }
            else
            {
                bool ret = false;
                DeviceConnection dc = (DeviceConnection)_deviceList[deviceID];
                if (dc.Connected)
                {
                    UpdateDeviceLastCommunication(deviceID);
                    dc.EnableDevice(false);
                    try
                    {
                        if (dc.DeleteEnrollData(number, 12))
                        {
                            ret = true;
                            Visitors visitors = new Visitors();
                            Devices dev = new Devices();

                            if(visitors.IsVisitor(number))
                            {
                                String idVisitor = visitors.GetIdVisitor(number);
                                if(idVisitor != "-1")
                                {
                                    dev.DelVisitorInDevice(idVisitor, dc.IdDevice);
                                }
                            } else
                            {
                                Employees emp = new Employees();
                                String idEmployee = emp.GetIdEmployee(number);
                                if (idEmployee != "-1") {
                                    dev.DelUserInDevice(dc.IdDevice, idEmployee);
                                }
                            }
                            dc.RefreshData();
                        }
                        else
                        {
                            message = "Erro ao eliminar funcionário " + number;
                        }
                    }
                    catch (Exception ex)
                    {
                        _acTrack.AccessLogger.Error("error DeleteUsers: " + ex.Message, ex);
                    }
                    dc.EnableDevice(true);
                }
                else
                {
                    message = "O terminal não se encontra conectado";
                }
                return ret;
            }
        }

        /// <summary>
        /// Returns the enrolment data the device sends back, or null for an unknown id, a
        /// disconnected device or an exception.
        /// </summary>
        public byte[] StartEnroll(string deviceID)
        {
            if (!_deviceList.ContainsKey(deviceID))
                return null;

            DeviceConnection dc = (DeviceConnection)_deviceList[deviceID];
            try
            {
                if (dc.Connected)
                {
                    UpdateDeviceLastCommunication(deviceID);
                    return dc.StartEnrollWithReturn(-1, -1);
                }
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("error StartEnroll: " + ex.Message, ex);
            }

            return null;
        }

        /// <summary>
        /// An unknown id returns null, while a disconnected device or an exception returns "", so
        /// callers can tell the two cases apart.
        /// </summary>
        public string ReadCard(string deviceID)
        {
            if (!_deviceList.ContainsKey(deviceID))
            {
                return null;
            }

            DeviceConnection dc = (DeviceConnection)_deviceList[deviceID];
            try
            {
                if (dc.Connected)
                {
                    UpdateDeviceLastCommunication(deviceID);
                    return dc.ReadCardWithReturn();
                }
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("error StartEnroll: " + ex.Message, ex);
            }

            return "";
        }

        /// <summary>
        /// Returns the device's system-information text, or "" for an unknown id, a disconnected
        /// device or an exception.
        /// </summary>
        public string ReadSystemInfo(string deviceID)
        {

            if (!_deviceList.ContainsKey(deviceID))
            {
                return "";
            }
            DeviceConnection dc = (DeviceConnection)_deviceList[deviceID];
            
            try
            {
                if (dc.Connected)
                {
                    UpdateDeviceLastCommunication(deviceID);
                    return dc.ReadSystemInfo();
                }
            }
            catch (Exception ex)

            {
                _acTrack.AccessLogger.Error("error StartEnroll: " + ex.Message, ex);
            }

            return "";
        }

        /// <summary>
        /// Returns the device's configuration text, or "" for an unknown id, a disconnected device
        /// or an exception.
        /// </summary>
        public string ReadConfig(string deviceID)
        {

            if (!_deviceList.ContainsKey(deviceID))
            {
                return "";
            }
            DeviceConnection dc = (DeviceConnection)_deviceList[deviceID];
            try
            {
                if (dc.Connected)
                {
                    UpdateDeviceLastCommunication(deviceID);
                    return dc.ReadConfig();
                }
            }
            catch (Exception ex)

            {
                _acTrack.AccessLogger.Error("error StartEnroll: " + ex.Message, ex);
            }

            return "";
        }

        /// <summary>
        /// Applies a packed configuration string to a connected device and returns the device's
        /// answer. An unknown id or a disconnected device returns false before anything is parsed.
        /// </summary>
        public bool SetSystemInfo(string deviceID, string parameters)
        {
            if (!_deviceList.ContainsKey(deviceID))
            {
                return false;
            }
            DeviceConnection dc = (DeviceConnection)_deviceList[deviceID];
            if (dc.Connected)
            {
                UpdateDeviceLastCommunication(deviceID);
                try
                {
                   
                    // Expects eight ';'-separated fields: three booleans, then proxId key,
                    // combined key, prompt, alert code and auto-enrol seconds. Fewer fields, or a
                    // parse error, return false without applying anything.
                    string[] values = parameters.Split(';');

                    // More than eight fields is accepted; any field after the eighth is ignored.
                    if(values.Length > 7)
                    {

                        // Convert.ToBoolean on a string accepts "true" or "false" regardless of
                        // case; any other text throws and is caught below, returning false.
                        bool configurations = Convert.ToBoolean(values[0]);
                        bool audioFeedback = Convert.ToBoolean(values[1]);
                        bool relayFeedback = Convert.ToBoolean(values[2]);
                        string proxIdKey = values[3];
                        string combinedKey = values[4];
                        string prompt = values[5];
                        string alertCode = values[6];
                        string autoEnrollTimeInSecs = values[7];
                        return dc.SetConfigurations(configurations, audioFeedback, relayFeedback, proxIdKey, combinedKey, prompt, alertCode, autoEnrollTimeInSecs);
                    }
                }
                catch (Exception ex)

                {
                    _acTrack.AccessLogger.Error("error SetSystemInfo: " + ex.Message, ex);
                }

                return false;
            }
            return false;
        }
        /// <summary>
        /// Reports the link state of a device. With SupremaMode 1 it asks the Suprema server to
        /// check the device's IP, giving false when no server object exists; otherwise it reads
        /// Connected. The result is written to both the debug log and the console.
        /// </summary>
        public bool IsDeviceConnected(string deviceID)
        {
            bool ret = false;
            if (!_deviceList.ContainsKey(deviceID))
            {
                return true;
            }
            DeviceConnection dc = (DeviceConnection)_deviceList[deviceID];
            if (dc.SupremaMode == 1)
            {
                
                if (dc._supremaServer != null)
                {
                    ret = dc._supremaServer.checkConnect(dc.Ip);
                }
            }
            else
            {
                ret = dc.Connected;               
            }


            _acTrack.AccessLogger.Debug(deviceID + " -> " + ret);
            Console.WriteLine("{0} -> {1}", deviceID, ret);
            return ret;
        }

        /// <summary>
        /// Writes one access-granted exit movement marked "Movimento reset" for each employee
        /// returned by GetAllEmployees, with no terminal involved. It always returns true when it
        /// finishes. A failing database call throws out of the method, and rows written before the
        /// failure stay written.
        /// </summary>
        public bool ResetAntiPassBack()
        {
            AccessLogic.AccessEntities.Employees empl = new AccessLogic.AccessEntities.Employees();
            DataTable emplInfo = empl.GetAllEmployees("4a4ba34f-3395-4544-843c-db227dd9c1fb");

            AccessLogic.AccessEntities.EmployeeMoviments mov = null;
            // Captured once so every reset movement carries the same timestamp and the same day,
            // month and year parts.
            DateTime dt = System.DateTime.Now;
            AccessLogic.AccessDevices.Doors door = new AccessLogic.AccessDevices.Doors();

            foreach (DataRow em in emplInfo.Rows)
            {
                string id = em["id"].ToString();

                mov = new AccessLogic.AccessEntities.EmployeeMoviments(id, dt.Day, dt.Month, dt.Year, dt, AccessLogic.Parameters.oidMovimentsTypeAccessGranted, "1b427d1e-48e0-43b4-b960-30020af78eaa", string.Empty, false, "Movimento reset", door, AccessLogic.Parameters.oidMovimentsDirectionExit, -1, false, true, -1, "-1");
                mov.AddMoveDB();
            }

            return true;
        }
    }
}
