/*
 * Pushes one employee's record from the database to an access or time terminal held in
 * _deviceList, and keeps the database link between device and employee in step. SetUserDevice
 * works through a fixed sequence. It reconnects the terminal if needed, loads the employee and
 * picks a card or tag number. It then gathers fingerprints, faces and the current schedule, and
 * sends them through whichever DeviceConnection calls the device type supports, with
 * HasEmployeeActiveCard and FingerprintsToBytes as its helpers. Smaller helpers broadcast through
 * the manager set by the TCP_Manager property, pick the first door or card from shared hashtables,
 * build the two-way sensor table in _pairsSensors, and read numeric and text settings from the
 * application configuration with fallback values. The panel handlers log panel events and, on
 * connect, rebuild every panel's parking-lot text; several methods catch and log exceptions
 * through _acTrack.AccessLogger instead of rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using AccessLogic.AccessDevices;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using AccessLogic.AccessEntities;
using AccessLogic;
using System.Globalization;
using DeviceConnections;
using System.Data;
using System.Configuration;
using log4net;
using PanelDeviceConnection;
using SupremaServer;
using log4net.Repository.Hierarchy;
using log4net.Core;

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        /// <summary>
        /// Returns true for deviceID "0" without contacting anything, and true for ROM-type devices
        /// once the database link exists. Otherwise it returns the result of the last user-info
        /// send: SetUserInfo, or SetCompleteUserInfo for the types that call it. An unknown ID, a
        /// terminal still offline after one reconnect, a failed or skipped send, or any caught
        /// exception all give false.
        /// </summary>
        public bool SetUserDevice(string deviceID, int enrollNumber, bool hasPassword, bool hasCard, bool hasFingerPrint,
            bool hasFace, bool hasAccess, int privilege, int doorsInBio)
        {
            // "0" is treated as no device: the method returns true at once and nothing else runs.
            if (deviceID != "0")
            {
                try
                {
                    // An ID not in _deviceList skips the whole body and ends at the final return
                    // false, with nothing logged.
                    if (_deviceList.ContainsKey(deviceID))
                    {
                        DeviceConnection currentDevice = (DeviceConnection)_deviceList[deviceID];

                        // Try to reconnect if not connected
                        if (!currentDevice.Connected)
                        {
                            // One reconnect attempt with short pauses before and after; Connected
                            // is checked again below and the method gives up if it is still false.
                            Thread.Sleep(100);
                            currentDevice.ConnectEthernet();
                            Thread.Sleep(100);
                        }


                        //if not connected
                        if (!currentDevice.Connected)
                        {
                            _acTrack.AccessLogger.Debug("Device is not connected: " + currentDevice.Name);
                            return false;
                        }

  

                        // The last-communication time is only updated once the terminal is known
                        // to be connected.
                        UpdateDeviceLastCommunication(deviceID);

                        Employees emp = new Employees();
                        // Rows[0] assumes the enroll number matches an employee; with no row it
                        // throws, and the outer catch logs it and returns false.
                        DataTable dtEmp = emp.GetEmployeeFromNumber(enrollNumber, false);
                        string idEmp = dtEmp.Rows[0]["idEmployees"].ToString();

                        // ROM terminals receive nothing: only the database link between device and
                        // employee is added if missing, and the call counts as a success.
                        if (currentDevice.DeviceType == DeviceConnection.DevicesType.ROM || currentDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.ROM)
                        {
                            // just check if user is already there
                            Devices romDevices = new Devices();
                            if (!romDevices.IsUserAlreadyInDevice(currentDevice.IdDevice, idEmp))
                            {
                                romDevices.AddUserToDevice(currentDevice.IdDevice, idEmp);
                            }

                            return true;
                        }


                        string name = dtEmp.Rows[0]["devicename"].ToString();
                        // A password that is DBNull or not numeric makes Convert throw; the empty
                        // catch leaves it at 0, which is then sent as "0".
                        int password = 0;
                        try
                        {
                            password = Convert.ToInt32(dtEmp.Rows[0]["password"]);
                        }
                        catch { }

                        //get card number of employee
                        Cards card = new Cards();
                        // intCardNumber is the card as text for SetUserInfo, cardNumber its
                        // numeric form for SetCompleteUserInfo, and integrationID the row's
                        // customID; "0" and 0 mean no card.
                        string intCardNumber = "0";
                        uint cardNumber = 0;
                        int integrationID = 0;
                        string otherCardNumber = "";
                        string otherCardNumberIntegration = "";

                        DataTable dtCardRFID = card.GetEmployeeRFID_Card(idEmp);
                        // Cards are ignored when hasCard is false, even if the employee has some.
                        if (dtCardRFID != null && dtCardRFID.Rows.Count > 0 && hasCard)
                        {
                            // Card fields stay at their defaults ("0" and 0) unless at least one
                            // card row is active; the card then chosen is an active one.
                            if (HasEmployeeActiveCard(dtCardRFID))
                            {
                                try
                                {
                                    // Picks the active row with the shortest card number; on equal
                                    // lengths the earliest row wins. With active rows "12345678",
                                    // "1234" and "987", row 2 is chosen.
                                    int shortestCard = 0;
                                    // Moves to the first active row; the HasEmployeeActiveCard
                                    // check above is what keeps this loop from running past the
                                    // last row.
                                    while (!Convert.ToBoolean(dtCardRFID.Rows[shortestCard]["active"]))
                                    {
                                        shortestCard++;
                                    }

                                    // With only one row, the first active row is already the
                                    // answer, so the length scan is skipped.
                                    if (dtCardRFID.Rows.Count > 1)
                                    {
                                        int length = dtCardRFID.Rows[shortestCard]["number"].ToString().Length;

                                        for (int i = shortestCard + 1; i < dtCardRFID.Rows.Count; i++)
                                        {
                                            if (Convert.ToBoolean(dtCardRFID.Rows[i]["active"]) && dtCardRFID.Rows[i]["number"].ToString().Length < length)
                                            {
                                                shortestCard = i;
                                                length = dtCardRFID.Rows[i]["number"].ToString().Length;
                                            }

                                        }
                                    }

                                    // Two-card devices keep both the raw and the integration
                                    // number of the chosen row; both must be non-empty for the
                                    // second user sent below with enrollNumber +
                                    // NumberToAddTwoCards.
                                    if (currentDevice.NeedSentTwoCards && currentDevice.NumberToAddTwoCards > 0)
                                    {
                                        otherCardNumber = dtCardRFID.Rows[shortestCard]["number"].ToString();
                                        otherCardNumberIntegration = dtCardRFID.Rows[shortestCard]["numberIntegration"].ToString();
                                    }

                                    // Integrated devices that need conversion send
                                    // numberIntegration; if that is empty or "0", the check below
                                    // falls back to the raw number.
                                    if (currentDevice.IsIntegrated && currentDevice.NeedCardConversion)
                                    {
                                        intCardNumber = dtCardRFID.Rows[shortestCard]["numberIntegration"].ToString();
                                    }


                                    // cardNumber is only set here, so a card sent by its
                                    // integration number leaves cardNumber at 0. A raw number not
                                    // below uint.MaxValue becomes 1: "4294967296" gives 1 while
                                    // "123456" gives 123456, and uint.MaxValue itself also gives
                                    // 1.
                                    if (intCardNumber == "" || intCardNumber == "0")
                                    {
                                        intCardNumber = dtCardRFID.Rows[shortestCard]["number"].ToString();

                                        // A non-numeric number makes Convert.ToUInt64 throw after
                                        // intCardNumber was already set; the catch below keeps
                                        // that text, with cardNumber and integrationID at 0.
                                        ulong number = Convert.ToUInt64(dtCardRFID.Rows[shortestCard]["number"]);

                                        if (number < uint.MaxValue)
                                        {
                                            cardNumber = Convert.ToUInt32(dtCardRFID.Rows[shortestCard]["number"]);
                                        }
                                        else
                                        {
                                            cardNumber = 1;
                                        }

                                    }

                                    // customID is read last, so if it fails to convert, the card
                                    // values chosen above are kept and integrationID stays 0.
                                    integrationID = Convert.ToInt32(dtCardRFID.Rows[shortestCard]["customID"]);


                                }
                                catch (Exception ex)
                                {
                                    // A failure anywhere in the card choice is only logged; the
                                    // user is still sent with whatever card values were set before
                                    // it.
                                    _acTrack.AccessLogger.Error("", ex);
                                }
                            }
                        }

                        //get tag number of employee
                        try
                        {
                            // TimeTrack5Midi and TimeTrack8Midi terminals with no numeric card
                            // fall back to the employee's first tag. Its last six characters are
                            // read as hex: "00A1B2C3" becomes "A1B2C3", which is 10597059. A tag
                            // that is empty or not hex throws, is logged and leaves cardNumber at
                            // 0; intCardNumber is never changed here.
                            if ((currentDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.TimeTrack5Midi ||
                                    currentDevice.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.TimeTrack8Midi) && cardNumber == 0)
                            {
                                string tagNumber = "";

                                DataTable dtEmpTags = emp.GetTagOfEmployee(idEmp);

                                if (dtEmpTags != null && dtEmpTags.Rows.Count > 0)
                                {
                                    tagNumber = dtEmpTags.Rows[0]["number"].ToString();

                                    if (tagNumber.Length > 6)
                                    {
                                        tagNumber = tagNumber.Substring(tagNumber.Length - 6, 6);
                                    }

                                    int cardNumberInt = int.Parse(tagNumber, NumberStyles.HexNumber);
                                    cardNumber = Convert.ToUInt32(cardNumberInt);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _acTrack.AccessLogger.Error(ex.Message, ex);
                        }



                        //prepare fingerprints
                        FingerPrints fgp = new FingerPrints();
                        DataTable dtFp = fgp.GetEmployeeFingerPrint(idEmp);

                        // A null table or a cleared hasFingerPrint flag both give an empty table,
                        // so the fingerprint filtering below works on no rows rather than on null.
                        if (dtFp == null || !hasFingerPrint)
                        {
                            dtFp = new DataTable();
                        }

                        //prepare faces
                        AccessLogic.AccessEntities.Faces faces = new AccessLogic.AccessEntities.Faces();
                        DataTable dtFaces = faces.GetEmployeeFace(idEmp);

                        // Faces follow the same rule: without hasFace, or with no data, an empty
                        // table is used.
                        if (dtFaces == null || !hasFace)
                        {
                            dtFaces = new DataTable();
                        }

                        //send user data
                        bool sucessSetingUserInfo = false;



                        // Refreshes the terminal's data where the terminal supports it
                        currentDevice.RefreshData();


                        // Both dates stay empty when there is no schedule, and are then sent
                        // empty.
                        string startDate = "";
                        string endDate = "";
                        // Schedules are looked up for this moment and the device's IdDevice; the
                        // result drives both the AlvaRex gate and the start and end dates.
                        DateTime lastDateTime = DateTime.Now;

                        Schedules s = new Schedules();
                        DataTable dtSchedules = s.GetTimeZonesEmployeesSchedulesFromEmployeeAndDeviceAndDate(idEmp, lastDateTime, currentDevice.IdDevice);

                        // isEmployeeUser gates SetUserInfo and SetUserTZ below; it stays true
                        // unless the AlvaRex setting is on.
                        bool isEmployeeUser = true;
                        // With the AlvaRex setting on, a user is sent only when a schedule exists
                        // or the device is a time device. Convert.ToBoolean of a missing key gives
                        // false.
                        if (Convert.ToBoolean(ConfigurationManager.AppSettings["AlvaRex"]))
                        {
                            // Setting text other than true or false makes Convert.ToBoolean throw,
                            // and the outer catch turns that into a false return before any user
                            // data is sent.
                            _acTrack.AccessLogger.Debug("MS Group, check if user has schedule to send: ");
                            isEmployeeUser = false;

                            // start with schedule
                            if (dtSchedules != null && dtSchedules.Rows.Count > 0)
                            {
                                _acTrack.AccessLogger.Debug("MS Group user has schedule");
                                isEmployeeUser = true;
                            }


                            if (!isEmployeeUser)
                            {
                                if (currentDevice.IsTimeDevice)
                                {
                                    isEmployeeUser = true;
                                }
                            }
                        }


                        // The dates come from the first schedule row only, as eight digits with
                        // the year first. If a date fails to convert, the error is logged and the
                        // user is still sent; startDate may already be set while endDate stays
                        // empty.
                        if ((dtSchedules != null && dtSchedules.Rows.Count > 0))
                        {

                            try
                            {
                                startDate = Convert.ToDateTime(dtSchedules.Rows[0]["startDate"]).ToString("yyyyMMdd");
                                endDate = Convert.ToDateTime(dtSchedules.Rows[0]["endDate"]).ToString("yyyyMMdd");
                            }
                            catch (Exception ex)
                            {
                                _acTrack.AccessLogger.Error("", ex);
                            }
                        }

                        // idGroup stays empty except on Inbio5Standard and Inbio5Slim. There it is
                        // the employee's group number if that parses as an integer, else the
                        // enroll number: group "7" gives "7", and a blank group with enroll 1024
                        // gives "1024".
                        string idGroup = "";

                        if (currentDevice.DeviceType == DeviceConnection.DevicesType.Inbio5Standard ||
                            currentDevice.DeviceType == DeviceConnection.DevicesType.Inbio5Slim)
                        {
                            try
                            {
                                string groupFromNumber = emp.GetEmployeeGroupFromNumber(enrollNumber);
                                int groupNumber = -1;
                                if (int.TryParse(groupFromNumber, out groupNumber))
                                {
                                    idGroup = groupNumber.ToString();
                                }
                                else
                                {
                                    idGroup = enrollNumber.ToString();
                                }
                            }
                            catch (Exception ex)
                            {
                                _acTrack.AccessLogger.Error("", ex);
                            }

                        } 

                        if (isEmployeeUser)
                        {
                            _acTrack.AccessLogger.Debug("send user: " + enrollNumber + ", to device: " + name);
                            // hasAccess fills two argument positions, and the card goes as text.
                            sucessSetingUserInfo = currentDevice.SetUserInfo(enrollNumber, name, password.ToString(), privilege,
                                                                                            hasAccess, intCardNumber, hasAccess, idGroup, startDate, endDate);


                            // The second card is sent as a separate user whose enroll number is
                            // offset by NumberToAddTwoCards, so 15 with an offset of 10000 gives
                            // 10015, carrying the integration number. Its result is not kept, so
                            // only the first send affects the return value.
                            if (otherCardNumber != "" && otherCardNumberIntegration != "")
                            {
                                Thread.Sleep(500);
                                currentDevice.SetUserInfo(enrollNumber + currentDevice.NumberToAddTwoCards, name, password.ToString(), privilege,
                                hasAccess, otherCardNumberIntegration, hasAccess, idGroup, startDate, endDate);
                                Thread.Sleep(500);
                            }

                            _acTrack.AccessLogger.Debug("sucessSetingUserInfo " + sucessSetingUserInfo);
                            // Refreshes the terminal's data where the terminal supports it
                            currentDevice.RefreshData();



                        }
                        else
                        {
                            _acTrack.AccessLogger.Debug("AlvaRex, Employee does not have schedule");
                        }



                        // The device-employee link is recorded even when isEmployeeUser kept the
                        // user off the terminal or the send failed.
                        Devices dev = new Devices();
                        if (!dev.IsUserAlreadyInDevice(currentDevice.IdDevice, idEmp))
                        {
                            dev.AddUserToDevice(currentDevice.IdDevice, idEmp);
                        }

                        //send finger
                        FingerPrints newF = new FingerPrints();
                        // Fingerprints are filtered for this device type from dtFp, which is empty
                        // when hasFingerPrint is false.
                        ArrayList alFingerPrints = newF.GetFilteredFingerPrintsList(dtFp, currentDevice.DeviceType, idEmp);
                        _acTrack.AccessLogger.Debug("Number of fingers: " + alFingerPrints.Count);
                        for (int i = 0; i < alFingerPrints.Count; i++)
                        {
                            bool successFing = true;
                            FingerPrints fingerPrint = (FingerPrints)alFingerPrints[i];


                            // Each finger takes one of three paths. Nscan and Ml100 send the
                            // template together with its bytes. Types outside the long list send
                            // nothing. The listed types send the text template, log the result and
                            // pause 100 ms, and they also get all fingers packed into
                            // SetCompleteUserInfo below.
                            if (currentDevice.DeviceType == DeviceConnection.DevicesType.Nscan || currentDevice.DeviceType == DeviceConnection.DevicesType.Ml100)
                            {
                                successFing = currentDevice.SetEnrollData(enrollNumber, fingerPrint.Index, 0, fingerPrint.TemplateStr, Convert.ToInt32(fingerPrint.Password), fingerPrint.TemplateBytes);
                            }
                            else if (currentDevice.DeviceType != DeviceConnection.DevicesType.NBioEntryPlus && currentDevice.DeviceType != DeviceConnection.DevicesType.NBioEntryRPLus &&
                                        currentDevice.DeviceType != DeviceConnection.DevicesType.NVS && currentDevice.DeviceType != DeviceConnection.DevicesType.Kiosk &&
                                        currentDevice.DeviceType != DeviceConnection.DevicesType.Duplex && currentDevice.DeviceType != DeviceConnection.DevicesType.NBioStation &&
                                        currentDevice.DeviceType != DeviceConnection.DevicesType.ProxDuplex && currentDevice.DeviceType != DeviceConnection.DevicesType.UTK &&
                                        currentDevice.DeviceType != DeviceConnection.DevicesType.CR && currentDevice.DeviceType != DeviceConnection.DevicesType.NBioStationL && currentDevice.DeviceType != DeviceConnection.DevicesType.SIG150)
                            {
                                successFing = false;
                            }
                            else
                            {
                                successFing = currentDevice.SetEnrollData(enrollNumber, fingerPrint.Index, 0, fingerPrint.TemplateStr, Convert.ToInt32(fingerPrint.Password));
                                _acTrack.AccessLogger.Debug(string.Format("result send finger {0} for device: {1}", fingerPrint.Index, successFing));
                                Thread.Sleep(100);
                            }


                            // Refreshes the terminal's data where the terminal supports it
                            currentDevice.RefreshData();


                        }


                        // Faces are built with the FacePass type whatever the terminal's type,
                        // only the first face in the list is sent, and the SetFace result is not
                        // checked.
                        if (hasFace)
                        {
                            AccessLogic.AccessEntities.Faces tmpFaces = new AccessLogic.AccessEntities.Faces();

                            ArrayList alFaces = tmpFaces.BuildFaceList(enrollNumber.ToString(), dtFaces, Devices.DeviceType.FacePass);


                            if (alFaces.Count > 0)
                            {
                                currentDevice.SetFace(currentDevice.MachineNumber, enrollNumber, 50, ((AccessLogic.AccessEntities.Faces)alFaces[0]).TemplateStr, ((AccessLogic.AccessEntities.Faces)alFaces[0]).TemplateStr.Length);
                            }
                        }



                        if (currentDevice.DeviceType == DeviceConnection.DevicesType.NBioEntryPlus || currentDevice.DeviceType == DeviceConnection.DevicesType.NBioEntryRPLus ||
                            currentDevice.DeviceType == DeviceConnection.DevicesType.NVS || currentDevice.DeviceType == DeviceConnection.DevicesType.Kiosk ||
                            currentDevice.DeviceType == DeviceConnection.DevicesType.Duplex || currentDevice.DeviceType == DeviceConnection.DevicesType.NBioStation ||
                            currentDevice.DeviceType == DeviceConnection.DevicesType.ProxDuplex || currentDevice.DeviceType == DeviceConnection.DevicesType.UTK ||
                            currentDevice.DeviceType == DeviceConnection.DevicesType.CR || currentDevice.DeviceType == DeviceConnection.DevicesType.NBioStationL ||
                            currentDevice.DeviceType == DeviceConnection.DevicesType.SIG150)
                        {
                            // Each fingerprint takes a fixed 768-byte slot in the packed buffer,
                            // so three fingers give 2304 bytes.
                            int templateSize = 768;
                            int userPassword = -1;
                            try
                            {
                                userPassword = Convert.ToInt32(password);
                            }
                            catch
                            {

                            }

                            // 255 is used unless the RENVENO rules below replace it.
                            int tmZone = 255; // all devices have schedule
                            // devHasSchedule stays true, and the complete send happens, unless the
                            // RENVENO setting is on.
                            bool devHasSchedule = true;


                            // With RENVENO on, the user is sent only when there is a schedule for
                            // this device, or when the device is a time device, which gets zone 8.
                            // A timezone count of exactly 1 keeps 255.
                            if (Convert.ToBoolean(ConfigurationManager.AppSettings["RENVENO"]))
                            {
                                devHasSchedule = false;
                                Schedules sch = new Schedules();
                                DataTable dtS = sch.GetTimeZonesEmployeesSchedulesFromEmployeeAndDeviceAndDate(idEmp, DateTime.Now, deviceID);

                                if (dtS != null && dtS.Rows.Count > 0)
                                {
                                    devHasSchedule = true;

                                    // The timezone count of the first schedule row's timezone
                                    // replaces 255, so a count of 3 sends zone 3.
                                    AccessTimeZone tz = new AccessTimeZone();
                                    tz.LoadAccessTimeZone(dtS.Rows[0]["idTimeZones"].ToString());

                                    if (tz.NumberTimeZones != 1)
                                    {
                                        tmZone = tz.NumberTimeZones;
                                    }

                                }

                                // Time devices without schedule keep all employees valid.
                                if (!devHasSchedule && currentDevice.IsTimeDevice)
                                {
                                    tmZone = 8;
                                    devHasSchedule = true;
                                }

                            }


                            if (devHasSchedule)
                            {
                                // This result replaces the SetUserInfo one, so for these types the
                                // return value follows SetCompleteUserInfo. The card number,
                                // finger count and packed templates go together, and the last
                                // argument is an empty array.
                                sucessSetingUserInfo = currentDevice.SetCompleteUserInfo(enrollNumber, name, userPassword, hasAccess, privilege,
                                    cardNumber, alFingerPrints.Count, FingerprintsToBytes(alFingerPrints, templateSize), integrationID, tmZone, new byte[0]);
                            }
                            else
                            {
                                _acTrack.AccessLogger.Debug("User does not have schedule: " + enrollNumber);

                            }


                        }

                        // ScheduleToInBio runs for every non-ROM terminal that reaches this point,
                        // whether or not the user was sent, and again for the second-card enroll
                        // number.
                        ScheduleToInBio(currentDevice, idEmp, enrollNumber, doorsInBio);

                        if (otherCardNumber != "" && otherCardNumberIntegration != "")
                        {
                            Thread.Sleep(500);
                            ScheduleToInBio(currentDevice, idEmp, enrollNumber + currentDevice.NumberToAddTwoCards, doorsInBio);
                            Thread.Sleep(500);
                        }

                        // Multi-card entries are written only with the InbioMultiCard setting on
                        // and only for Inbio5 types, using the idGroup set earlier.
                        if (Convert.ToBoolean(ConfigurationManager.AppSettings["InbioMultiCard"]))
                        {
                            if (currentDevice.DeviceType == DeviceConnection.DevicesType.Inbio5Standard ||
                                    currentDevice.DeviceType == DeviceConnection.DevicesType.Inbio5Slim)
                            {
                                try
                                {
                                    // Called for the whole group on every sync, before any of the
                                    // door entries below are written.
                                    currentDevice.deleteInbioMultiCard("", idGroup);

                                    bool door1 = false;
                                    bool door2 = false;
                                    bool door3 = false;
                                    bool door4 = false;

                                    // doorsInBio is read as a four-bit door mask: 1 is door 1, 2
                                    // door 2, 4 door 3 and 8 door 4, so 5 means doors 1 and 3 and
                                    // 15 all four. Any value outside 1 to 15 leaves every flag
                                    // false, so nothing is written.
                                    switch (doorsInBio)
                                    {
                                        case 1:
                                            door1 = true;
                                            door2 = false;
                                            door3 = false;
                                            door4 = false;
                                            break;
                                        case 2:
                                            door1 = false;
                                            door2 = true;
                                            door3 = false;
                                            door4 = false;
                                            break;
                                        case 3:
                                            door1 = true;
                                            door2 = true;
                                            door3 = false;
                                            door4 = false;
                                            break;
                                        case 4:
                                            door1 = false;
                                            door2 = false;
                                            door3 = true;
                                            door4 = false;
                                            break;
                                        case 5:
                                            door1 = true;
                                            door2 = false;
                                            door3 = true;
                                            door4 = false;
                                            break;
                                        case 6:
                                            door1 = false;
                                            door2 = true;
                                            door3 = true;
                                            door4 = false;
                                            break;
                                        case 7:
                                            door1 = true;
                                            door2 = true;
                                            door3 = true;
                                            door4 = false;
                                            break;
                                        case 8:
                                            door1 = false;
                                            door2 = false;
                                            door3 = false;
                                            door4 = true;
                                            break;
                                        case 9:
                                            door1 = true;
                                            door2 = false;
                                            door3 = false;
                                            door4 = true;
                                            break;
                                        case 10:
                                            door1 = false;
                                            door2 = true;
                                            door3 = false;
                                            door4 = true;
                                            break;
                                        case 11:
                                            door1 = true;
                                            door2 = true;
                                            door3 = false;
                                            door4 = true;
                                            break;
                                        case 12:
                                            door1 = false;
                                            door2 = false;
                                            door3 = true;
                                            door4 = true;
                                            break;
                                        case 13:
                                            door1 = true;
                                            door2 = false;
                                            door3 = true;
                                            door4 = true;
                                            break;
                                        case 14:
                                            door1 = false;
                                            door2 = true;
                                            door3 = true;
                                            door4 = true;
                                            break;
                                        case 15:
                                            door1 = true;
                                            door2 = true;
                                            door3 = true;
                                            door4 = true;
                                            break;
                                    }






                                    // With dependents, each dependent gets one entry per enabled
                                    // door, indexed by its indexNumber, the group and a two-digit
                                    // door number. indexNumber "3", group "7" and door 2 give
                                    // "3702", and the dependent's number is passed in the card
                                    // position. The door's MultiCardOpenDoor parameter is set
                                    // again for every entry.
                                    DataTable dtEmployeesDependents = emp.GetEmployeesDependencies(idEmp);

                                    if (dtEmployeesDependents != null && dtEmployeesDependents.Rows.Count > 0)
                                    {
                                        foreach (DataRow dtRow in dtEmployeesDependents.Rows)
                                        {
                                            if (door1)
                                            {
                                                currentDevice.setInbioMultiCard(dtRow["indexNumber"].ToString() + idGroup + "01", "1", idGroup, dtRow["number"].ToString(), "", "", "");
                                                currentDevice.setInbioParameters("Door1MultiCardOpenDoor=1");
                                            }

                                            if (door2)
                                            {
                                                currentDevice.setInbioMultiCard(dtRow["indexNumber"].ToString() + idGroup + "02", "2", idGroup, dtRow["number"].ToString(), "", "", "");
                                                currentDevice.setInbioParameters("Door2MultiCardOpenDoor=1");
                                            }
                                            if (door3)
                                            {
                                                currentDevice.setInbioMultiCard(dtRow["indexNumber"].ToString() + idGroup + "03", "3", idGroup, dtRow["number"].ToString(), "", "", "");
                                                currentDevice.setInbioParameters("Door3MultiCardOpenDoor=1");
                                            }
                                            if (door4)
                                            {
                                                currentDevice.setInbioMultiCard(dtRow["indexNumber"].ToString() + idGroup + "04", "4", idGroup, dtRow["number"].ToString(), "", "", "");
                                                currentDevice.setInbioParameters("Door4MultiCardOpenDoor=1");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Without dependents, the index is the enroll number plus
                                        // a four-digit door number, so 1024 and door 4 give
                                        // "10240004".
                                        if (door1)
                                        {
                                            currentDevice.setInbioMultiCard(enrollNumber + "0001", "1", idGroup, "", "", "", "");
                                            currentDevice.setInbioParameters("Door1MultiCardOpenDoor=1");
                                        }

                                        if (door2)
                                        {
                                            currentDevice.setInbioMultiCard(enrollNumber + "0002", "2", idGroup, "", "", "", "");
                                            currentDevice.setInbioParameters("Door2MultiCardOpenDoor=1");
                                        }
                                        if (door3)
                                        {
                                            currentDevice.setInbioMultiCard(enrollNumber + "0003", "3", idGroup, "", "", "", "");
                                            currentDevice.setInbioParameters("Door3MultiCardOpenDoor=1");
                                        }
                                        if (door4)
                                        {
                                            currentDevice.setInbioMultiCard(enrollNumber + "0004", "4", idGroup, "", "", "", "");
                                            currentDevice.setInbioParameters("Door4MultiCardOpenDoor=1");
                                        }
                                    }


                                }
                                catch (Exception ex)
                                {
                                    _acTrack.AccessLogger.Error("", ex);
                                }

                            }

                        }

                        if (isEmployeeUser)
                        {
                            // Checking of employee's schedule exists
                            if (currentDevice.DeviceType == DeviceConnection.DevicesType.T10 || currentDevice.DeviceType == DeviceConnection.DevicesType.E200 ||
                                currentDevice.DeviceType == DeviceConnection.DevicesType.CMPro205 || currentDevice.DeviceType == DeviceConnection.DevicesType.F18)
                            {
                                // Only T10, E200, CMPro205 and F18 terminals get a per-user
                                // timezone: a one-item list holding the timezone count of the
                                // first schedule row for this device and moment. No schedule means
                                // no call, and the result is only logged.
                                _acTrack.AccessLogger.Debug("check schedule to employee: ");
                                string idTimeZone = "";
                                Schedules s2 = new Schedules();
                                DataTable dtSchedules2 = s2.GetTimeZonesEmployeesSchedulesFromEmployeeAndDeviceAndDate(idEmp, System.DateTime.Now, deviceID);
                                if ((dtSchedules2 != null && dtSchedules2.Rows.Count > 0))
                                {
                                    idTimeZone = dtSchedules2.Rows[0]["idTimeZones"].ToString();
                                }
                                if (idTimeZone != "")
                                {

                                    _acTrack.AccessLogger.Debug("Employee has schedulee: " + idTimeZone);

                                    ArrayList tzs = new ArrayList();
                                    AccessTimeZone tz = new AccessTimeZone();


                                    tz.LoadAccessTimeZone(idTimeZone);


                                    tzs.Clear();
                                    tzs.Add(tz.NumberTimeZones);

                                    bool sucesetuserschedule = currentDevice.SetUserTZ(enrollNumber, tzs);
                                    _acTrack.AccessLogger.Debug("Result set schedule: " + sucesetuserschedule);

                                }
                            }

                        }


                        // Update Person To Active 
                        if (sucessSetingUserInfo)
                        {
                            // The employee is updated with hasAccess only after a confirmed send;
                            // a false return leaves the record as it was.
                            Employees e = new Employees();
                            e.UpdateEmployee(idEmp, hasAccess);

                            return true;
                        }
                        // Reached when no send succeeded, including when isEmployeeUser blocked
                        // SetUserInfo on a type that does not call SetCompleteUserInfo; the
                        // database link may still have been added.
                        return false;

                    }

                }
                catch (Exception ex)
                {
                    // Any exception in the steps above lands here. Work already sent to the
                    // terminal or written to the database is not undone, and the method returns
                    // false.
                    _acTrack.AccessLogger.Error("SetUserDevice error: " + ex.Message, ex);
                }
            }
            else
            {
                return true;
            }
            // Reached for an unknown device ID or after a caught exception.
            return false;
        }

        /// <summary>
        /// Uses a DataTable filter expression on the active column, so the table must have that
        /// column or Select throws. Returns true when at least one row matches.
        /// </summary>
        private bool HasEmployeeActiveCard(DataTable cardRFIDList)
        {
            DataRow[] items = cardRFIDList.Select("active = True");

            if (items == null)
            {
                return false;
            }
            if (items.Length == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Packs the templates into one buffer of Count × maxSize bytes, with slot i starting at i
        /// × maxSize; two fingers at 768 give 1536 bytes, the second at offset 768. Exactly maxSize
        /// bytes are copied from each template, so longer ones are cut off and a shorter one makes
        /// Buffer.BlockCopy throw ArgumentException. An empty list gives an empty array.
        /// </summary>
        private byte[] FingerprintsToBytes(ArrayList fingerPrints, int maxSize)
        {

            byte[] dest = new byte[fingerPrints.Count * maxSize];

            for (int i = 0; i < fingerPrints.Count; i++)
            {
                FingerPrints finger = (FingerPrints)fingerPrints[i];
                Buffer.BlockCopy(finger.TemplateBytes, 0, dest, i * maxSize, maxSize);
            }

            return dest;
        }

        /// <summary>
        /// Passes the message to _TCP_Manager.BroadCastMessage. With no manager set it does
        /// nothing, and errors are logged, not rethrown.
        /// </summary>
        private void broadcastTCPMessage(byte[] message)
        {
            try
            {
                if (_TCP_Manager != null)
                {
                    _TCP_Manager.BroadCastMessage(message);
                }
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("broadcastTCPMessage error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns whichever door the device's Hashtable enumerates first, which is not necessarily
        /// the first one added. idDevice must have an entry in _deviceDoors, and its keys must be
        /// ints for the cast in the foreach. A device with no doors logs a warning and gets a new,
        /// empty Doors object.
        /// </summary>
        private Doors GetFirstDeviceDoor(string idDevice)
        {
            Hashtable idDoors = (Hashtable)_deviceDoors[idDevice];

            foreach (int door in idDoors.Keys)
            {
                return ((Doors)idDoors[door]);
            }

            _acTrack.AccessLogger.Warn("Get first device door - Device id :" + idDevice + " don't have any door! ");

            return new Doors();
        }

        /// <summary>
        /// Follows the same pattern for card numbers: the first key in Hashtable order, or "-1"
        /// with a warning when the table is empty. The keys must be strings.
        /// </summary>
        private string GetFirstCardNumber(Hashtable hashtableTags)
        {
            foreach (string cardNumber in hashtableTags.Keys)
            {
                return cardNumber;
            }

            _acTrack.AccessLogger.Warn("Get first tag on hashTableTags! ");

            return "-1";
        }


        /// <summary>
        /// Write-only: broadcastTCPMessage uses the value set here, and skips broadcasting until it
        /// is set.
        /// </summary>
        public TCP_MessagesManager TCP_Manager
        {
            set { _TCP_Manager = value; }
        }

        /// <summary>
        /// Builds a two-way lookup so either sensor of the pair finds the other: settings 4 and 5
        /// map 4 to 5 and 5 to 4. A missing setting converts to 0. Equal values, including both
        /// missing, make the second Add throw on the duplicate key; the error is logged and
        /// _pairsSensors keeps only the first entry, since it was replaced before the adds.
        /// </summary>
        private void BuildPairsSensors()
        {
            try
            {
                int os1 = Convert.ToInt32(ConfigurationManager.AppSettings["closeSensorPair1_1"]);
                int os2 = Convert.ToInt32(ConfigurationManager.AppSettings["closeSensorPair1_2"]);


                _pairsSensors = new Hashtable();

                _pairsSensors.Add(os1, os2);
                _pairsSensors.Add(os2, os1);
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("Error Building pairs sensors!", ex);
            }
        }

        /// <summary>
        /// Convert.ToInt32 of a missing setting returns 0, so the default 10000 is used only when
        /// the setting is present but not a valid integer; an absent key gives 0.
        /// </summary>
        public static int GetSensorsTimerTime()
        {
            int default_time = 10000;

            try
            {
                default_time = Convert.ToInt32(ConfigurationManager.AppSettings["sensorTimer"]);
            }
            catch
            {
                default_time = 10000;
            }

            return default_time;
        }

        /// <summary>
        /// Same rule: the default 3 applies only to present but unparsable text, while a missing
        /// key gives 0.
        /// </summary>
        public static int GetTimeOutCount()
        {
            int default_time = 3;

            try
            {
                default_time = Convert.ToInt32(ConfigurationManager.AppSettings["timeOutCounts"]);
            }
            catch
            {
                default_time = 3;
            }

            return default_time;
        }

        /// <summary>
        /// Same rule: 10000 for text that is not an integer, 0 when the key is absent.
        /// </summary>
        public static int GetCloseCancelaTimeOut()
        {
            int default_time = 10000;

            try
            {
                default_time = Convert.ToInt32(ConfigurationManager.AppSettings["cancelaCloseTimeOut"]);
            }
            catch
            {
                default_time = 10000;
            }

            return default_time;
        }

        /// <summary>
        /// Same rule: 3 for text that is not an integer, 0 when the key is absent.
        /// </summary>
        public static int GetCloseCancelaCloseRelay()
        {
            int default_time = 3;

            try
            {
                default_time = Convert.ToInt32(ConfigurationManager.AppSettings["cancelaCloseRelay"]);
            }
            catch
            {
                default_time = 3;
            }

            return default_time;
        }

        /// <summary>
        /// Same rule: 10 for text that is not an integer, 0 when the key is absent.
        /// </summary>
        public static int GetCloseCancelaCloseTime()
        {
            int default_time = 10;

            try
            {
                default_time = Convert.ToInt32(ConfigurationManager.AppSettings["cancelaCloseTime"]);
            }
            catch
            {
                default_time = 10;
            }

            return default_time;
        }

        /// <summary>
        /// Unlike the integer getters, a missing key does fall back here: AppSettings returns null,
        /// ToString throws, and the catch restores "sound.wav".
        /// </summary>
        public static string GetEmergencyDoorSound()
        {
            string default_path = "sound.wav";

            try
            {
                default_path = ConfigurationManager.AppSettings["emergencyDoorSound"].ToString();
            }
            catch
            {
                default_path = "sound.wav";
            }

            return default_path;
        }

        /// <summary>
        /// Same fallback as the sound path: a missing key gives "3".
        /// </summary>
        public static string GetEmergencyDoorIdDevice()
        {
            string default_idDevice = "3";

            try
            {
                default_idDevice = ConfigurationManager.AppSettings["emergencyDoorIdDevice"].ToString();
            }
            catch
            {
                default_idDevice = "3";
            }

            return default_idDevice;
        }

        /// <summary>
        /// Integer rule again: 3 only for present text that is not an integer, 0 when the key is
        /// absent.
        /// </summary>
        public static int GetEmergencyDoorSensor()
        {
            int default_door = 3;

            try
            {
                default_door = Convert.ToInt32(ConfigurationManager.AppSettings["emergencyDoorSensor"]);
            }
            catch
            {
                default_door = 3;
            }

            return default_door;
        }

        /// <summary>
        /// Panel errors and disconnects are only logged; no state changes here.
        /// </summary>
        void panel_OnError(object Sender, Exception ex)
        {
            _acTrack.AccessLogger.Error("Error on panel!", ex);
        }

        void panel_OnDisconnect(object Sender, IPEndPoint EndPoint)
        {
            _acTrack.AccessLogger.Info("Panel disconected!");
        }

        /// <summary>
        /// On each connect, every distinct panel device has its text rebuilt from its parking lot's
        /// data, with "-1" passed as the second argument. An exception stops the loop and is logged
        /// at Info level without the exception itself, so the panels after it are not updated.
        /// </summary>
        void panel_OnConnect(object Sender)
        {
            try
            {
                _acTrack.AccessLogger.Info("Panel connected!!");

                AccessLogic.AccessEntities.ParkingLotsPanels lots = new AccessLogic.AccessEntities.ParkingLotsPanels();
                List<AccessLogic.AccessEntities.ParkingLotsPanels> devicesList = lots.DB_GetDistinctPanelDevices();

                _acTrack.AccessLogger.Info("distinct list panel devices count : " + devicesList.Count);

                for (int i = 0; i < devicesList.Count; i++)
                {
                    AccessLogic.AccessEntities.ParkingLots parkings = new AccessLogic.AccessEntities.ParkingLots();
                    parkings.LoadParkingLotsData(devicesList[i].IdParkingLots);


                    UpdatePanelsText(devicesList[i].IdDevices, "-1", parkings);
                }
            }
            catch
            {
                _acTrack.AccessLogger.Info("Error on Panel_OnConnect!!");

            }


        }

    }
}
