/*
 * Sends visitor records to access-control devices and grants time-zone door authorizations on ZK
 * InBio and C3 controllers, as part of the partial DeviceManager class. Device connections come
 * from the shared _deviceList, keyed by the device id as a string, and each successful contact
 * stamps the device through UpdateDeviceLastCommunication. SetVisitorDevice gathers the visitor,
 * card, fingerprints and schedule from the data layer, writes the user to the device and records
 * the visitor-device link. It then hands the schedule rows it resolved to ScheduleToInBioVisitor.
 * ScheduleToInBio does the same authorization step for employees but looks up the schedule itself,
 * and both schedule methods log errors through _acTrack.AccessLogger without rethrowing them.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Data;
using System.Threading;
using DeviceConnections;
using AccessLogic.AccessDevices;
using AccessLogic.AccessEntities;

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        /// <summary>
        /// Walks each enabled device whose type column matches the InBio or C3 type id and that
        /// also has an entry in _deviceList, then reads the users and visitors stored for that
        /// device. A null from either query returns from the whole method, so devices later in the
        /// table are not visited.
        /// </summary>
        public void importerInBioSchedule()
        {
            Devices dev = new Devices();
            DataTable dtDevices = dev.GetAllEnableDevices();
            for (int x = 0; x < dtDevices.Rows.Count; x++)
            {
                if (dtDevices.Rows[x]["type"].ToString() == DeviceConnection.oidDevicesTypeZKInbio || dtDevices.Rows[x]["type"].ToString() == DeviceConnection.oidDevicesTypeZKC3)
                {
                    string idDevices = dtDevices.Rows[x]["idDevices"].ToString();

                    if (_deviceList.ContainsKey(idDevices))
                    {
                        DeviceConnection conne = (DeviceConnection)_deviceList[idDevices];

                        Devices dev1 = new Devices();
                        // A device passes only when both the database type column and the live
                        // connection's DeviceType say InBio or C3.
                        if (conne.DeviceType == DeviceConnection.DevicesType.ZK_INBIO || conne.DeviceType == DeviceConnection.DevicesType.ZK_C3)
                        {
                            DataTable dt = dev1.GetUsersInDevice(idDevices);
                            if (dt == null)
                                return;
                            DataTable dtVisitor = dev1.GetVisitorsInDevice(idDevices);
                            if (dtVisitor == null)
                                return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Grants an employee's current time zone and door set on a connected InBio or C3
        /// controller; other device types and disconnected devices are ignored without logging.
        /// </summary>
        public void ScheduleToInBio(DeviceConnection dev, string idEmployee, int enrollNumber, int doorsInBio)
        {
            try
            {
                if ((dev.DeviceType == DeviceConnection.DevicesType.ZK_INBIO ||
                    dev.DeviceType == DeviceConnection.DevicesType.ZK_C3) && dev.Connected)
                {
                    this.UpdateDeviceLastCommunication(dev.IdDevice);
                    AccessTimeZone acTimeZone = new AccessTimeZone();
                    Schedules sch = new Schedules();
                    // Only the first row returned for this employee, device and current time is
                    // used, so when several schedules overlap, the query's row order decides which
                    // time zone is sent.
                    DataTable dtSch = sch.GetTimeZonesEmployeesSchedulesFromEmployeeAndDeviceAndDate(idEmployee, DateTime.Now, dev.IdDevice);

                    if (dtSch != null && dtSch.Rows.Count > 0)
                    {
                        string idTimeZones = dtSch.Rows[0]["idTimeZones"].ToString();

                        // Both -1 and 0 for doorsInBio mean no authorization is written. Any other
                        // value is passed through as the door argument, together with the zone's
                        // NumberTimeZones as text: for example, enroll number 105, doorsInBio 3
                        // and NumberTimeZones 2 send "105", "2" and 3.
                        if (doorsInBio != -1)
                        {
                            if (doorsInBio != 0)
                            {
                                acTimeZone.LoadAccessTimeZone(idTimeZones);
                                dev.SetUserAuthorize(enrollNumber.ToString(), acTimeZone.NumberTimeZones.ToString(), doorsInBio);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a time zone that cannot be loaded or a rejected device
                // call, is only logged, so callers cannot tell whether the authorization was
                // written.
                _acTrack.AccessLogger.Error("ScheduleToInBio "+ex);
            }

        }

        /// <summary>
        /// Visitor counterpart of ScheduleToInBio. Instead of querying, it takes the schedule rows
        /// from the caller; SetVisitorDevice supplies the visitor's own or group schedule for this
        /// device.
        /// </summary>
        public void ScheduleToInBioVisitor(DeviceConnection dev, string idVisitor, int enrollNumber, int doorsInBio, DataTable dtSchedules)
        {
            try
            {
                if ((dev.DeviceType == DeviceConnection.DevicesType.ZK_INBIO ||
                    dev.DeviceType == DeviceConnection.DevicesType.ZK_C3) && dev.Connected)
                {
                    this.UpdateDeviceLastCommunication(dev.IdDevice);
                    AccessTimeZone acTimeZone = new AccessTimeZone();

                    // A null or empty schedule table leaves the device unchanged, which is what
                    // happens for a visitor with no personal or group schedule on this device.
                    if (dtSchedules != null && dtSchedules.Rows.Count > 0)
                    {
                        string idTimeZones = dtSchedules.Rows[0]["idTimeZones"].ToString();

                        if (doorsInBio != -1)
                        {
                            if (doorsInBio != 0)
                            {
                                acTimeZone.LoadAccessTimeZone(idTimeZones);
                                dev.SetUserAuthorize(enrollNumber.ToString(), acTimeZone.NumberTimeZones.ToString(), doorsInBio);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("ScheduleToInBio "+ ex);
            }

        }

        /// <summary>
        /// Writes one visitor to the device named by deviceID and returns whether the device
        /// accepted the user data. The same enroll number is used on the device and to look up the
        /// visitor.
        /// </summary>
        public bool SetVisitorDevice(string deviceID, int enrollNumber, bool hasPassword, bool hasCard, bool hasFingerPrint,
            bool hasFace, bool hasAccess, int privilege, int doorsInBio)
        {
            // A device id of "0" is treated as no device: the call succeeds at once without
            // touching any connection.
            if (deviceID == "0")
                return true;

            // Ids missing from _deviceList fall through to the final false.
            if (_deviceList.ContainsKey(deviceID))
            {
                DeviceConnection dev = (DeviceConnection)_deviceList[deviceID];

                // Only one reconnect is attempted, with short pauses around it. If the device is
                // still down, the visitor is not sent and false is returned.
                if (!dev.Connected)
                {
                    Thread.Sleep(100);
                    dev.ConnectEthernet();//try to reconnect just this device if it is disconnected
                    Thread.Sleep(100);
                }
                if (!dev.Connected)
                {
                    _acTrack.AccessLogger.Debug("Device is not connected: " + dev.Name);
                    return false;
                }

                this.UpdateDeviceLastCommunication(deviceID);


                //buscar as informações dos visitantes que serão enviados para o dispositivo
                Visitors visitor = new Visitors();
                AccessLogic.AccessDevices.Devices acDevices = new AccessLogic.AccessDevices.Devices();
                // The lookup must return at least one row, since row 0 is read unguarded. The id
                // found there is the key for the fingerprint, schedule and device-link queries
                // below.
                DataTable dtVisitor = visitor.GetVisitorFromNumber(enrollNumber, false);
                string idVisitor = dtVisitor.Rows[0]["idVisitors"].ToString();

                // Keypad devices receive nothing. Only the visitor-device link is recorded in the
                // database, once per pair, and the call reports success.
                if (dev.DeviceType == DeviceConnection.DevicesType.BIO_KEYPAD ||
                    dev.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.BIO_KEYPAD)
                {
                    if(!acDevices.IsVisitorAlreadyInDevice(dev.IdDevice, idVisitor))
                    {
                        acDevices.AddVisitorToDevice(idVisitor, dev.IdDevice);
                    }
                    return true;
                }

                string userName = dtVisitor.Rows[0]["name"].ToString();
                // The device name field gets at most the first eight characters; for example,
                // "Visitor123" becomes "Visitor1".
                if (userName.Length > 8)
                    userName = userName.Substring(0, 8);
                int password = 0;

                try
                {
                    // A missing or non-numeric password leaves 0, which is then sent as "0".
                    password = Convert.ToInt32(dtVisitor.Rows[0]["password"]);
                }
                catch
                {
                }

                //buscar os dados do cartao caso exista
                CardRequisition cr = new CardRequisition();
                uint cardNumber = 0;
                int cardType = 0;
                string idCardRequisition = dtVisitor.Rows[0]["idVisitorCardRequisition"].ToString();
                // A card number is read only when the requisition id is a valid Guid, the
                // requisition has rows and hasCard is set. In every other case cardNumber stays 0
                // and is sent as "0"; cardType is never changed from 0.
                if (idCardRequisition != "")
                {
                    Guid guid;
                    bool resultValid = Guid.TryParse(idCardRequisition, out guid);
                    if (resultValid)
                    {
                        DataTable dtCard = cr.GetVisitorCardRequisition(idCardRequisition);
                        if (dtCard != null && dtCard.Rows.Count > 0 && hasCard)
                        {
                            cardNumber = Convert.ToUInt32(dtCard.Rows[0]["cardNumber"]);
                        }
                    }
                }


                //buscar as impressoes digitais, se usuario nao tiver impressão carregar com datatable vazia
                FingerPrints fp = new FingerPrints();
                DataTable dtFinger = fp.GetVisitorFingerPrint(idVisitor);
                // Replacing the table when hasFingerPrint is false keeps stored templates from
                // being handed to the filter below.
                if (dtFinger == null || hasFingerPrint == false)
                    dtFinger = new DataTable();

                // dtFace is always empty here; it is the table given to BuildFaceList when hasFace
                // is set.
                DataTable dtFace = new DataTable();

                bool success = false;

                dev.RefreshData();
                _acTrack.AccessLogger.Debug("send visitor: " + enrollNumber);

                //passar para inbio o grupo em que os usuarios estao agrupados
                string startTime = "";
                string endTime = "";
                Schedules schV = new Schedules();
                // Start and end dates come from the visitor's own schedule for this device at the
                // current time. Only when none exists are the visitor's groups tried, in list
                // order.
                DataTable dtSchVist = schV.GetTimeZonesVisitorsSchedulesDate(idVisitor, dev.IdDevice, DateTime.Now);
                if (dtSchVist == null || dtSchVist.Rows.Count == 0)
                {
                    // These two loads fill visitor.Groups, which the loop below reads, so they
                    // must run first.
                    visitor.LoadVisitorData(enrollNumber);
                    visitor.LoadVisGroupsSchedules(DateTime.Now);

                    if (visitor.Groups.ListVisitorsGroups.Count > 0)
                    {
                        // The first group with a schedule on this device gives it.
                        for (int a = 0; a < visitor.Groups.ListVisitorsGroups.Count && (dtSchVist == null || dtSchVist.Rows.Count == 0); ++a)
                        {
                            Groups group = (Groups)visitor.Groups.ListVisitorsGroups[a];
                            dtSchVist = schV.GetTimeZonesGroupsSchedulesDate(group.IdGroups, dev.IdDevice, DateTime.Now);
                        }
                    }
                }

                if (dtSchVist != null && dtSchVist.Rows.Count > 0)
                {
                    try
                    {
                        // Dates are sent as eight-digit yyyyMMdd text. If startDate converts but
                        // endDate does not, the error is logged and only startTime is filled; with
                        // no schedule at all, both stay empty.
                        startTime = Convert.ToDateTime(dtSchVist.Rows[0]["startDate"]).ToString("yyyyMMdd");
                        endTime = Convert.ToDateTime(dtSchVist.Rows[0]["endDate"]).ToString("yyyyMMdd");
                    }
                    catch (Exception ex)
                    {
                        _acTrack.AccessLogger.Error("", ex);
                    }
                }
                // For most device types, the result of this call is the method's result. For the
                // BIO and F7 family it may be replaced by SetCompleteUserInfo below.
                success = dev.SetUserInfo(enrollNumber,
                    userName,
                    password.ToString(),
                    0,
                    hasAccess,
                    cardNumber.ToString(),
                    hasAccess, "",
                     startTime, endTime);
                _acTrack.AccessLogger.Debug("sucessSetingUserInfo " + success);

                dev.RefreshData();

                AccessLogic.AccessDevices.Devices acDev = new AccessLogic.AccessDevices.Devices();
                // The visitor-device link is recorded whether or not SetUserInfo succeeded, and
                // only once per pair.
                if (!acDev.IsVisitorAlreadyInDevice(dev.IdDevice, idVisitor))
                {
                    acDev.AddVisitorToDevice(idVisitor, dev.IdDevice);
                }

                //enviar para o dispositivo todas as impressoes digitais
                ArrayList arrListFinger = fp.GetFilteredFingerPrintsList(dtFinger, dev.DeviceType, idVisitor);
                // A failed template write never changes the method's result, because successFinger
                // is only logged.
                for (int i = 0; i < arrListFinger.Count; i++)
                {
                    bool successFinger = true;
                    FingerPrints fpEmp = (FingerPrints)arrListFinger[i];
                    // MA500 models use the overload that also takes the raw template bytes.
                    if (dev.DeviceType == DeviceConnection.DevicesType.MA500B ||
                        dev.DeviceType == DeviceConnection.DevicesType.MA500S)
                        successFinger = dev.SetEnrollData(enrollNumber, fpEmp.Index, 0, fpEmp.TemplateStr, Convert.ToInt32(fpEmp.Password), fpEmp.TemplateBytes);
                    else if (dev.DeviceType == DeviceConnection.DevicesType.BIO_ENTRY_P ||
                                dev.DeviceType == DeviceConnection.DevicesType.BIO_ENTRY_W ||
                                dev.DeviceType == DeviceConnection.DevicesType.BIO_K20_H ||
                                dev.DeviceType == DeviceConnection.DevicesType.BIO_SALLIS ||
                                dev.DeviceType == DeviceConnection.DevicesType.BIO_LITE2 ||
                                dev.DeviceType == DeviceConnection.DevicesType.BIO_K20_AC ||
                                dev.DeviceType == DeviceConnection.DevicesType.BIO_K40 ||
                                dev.DeviceType == DeviceConnection.DevicesType.BIO_K20_T ||
                                dev.DeviceType == DeviceConnection.DevicesType.BIO_K40_DS ||
                                dev.DeviceType == DeviceConnection.DevicesType.F7 ||
                                dev.DeviceType == DeviceConnection.DevicesType.F7OLD)
                        successFinger = false;//finger prints are sent with setuserinfo
                    else if (dev.DeviceType == DeviceConnection.DevicesType.ZK_INBIO || dev.DeviceType == DeviceConnection.DevicesType.ZK_C3)
                    {
                        bool allowFPs = false;
                        try{
                        // The per-device fingerprint setting is looked up from the full device
                        // list once for each template. If the lookup throws, allowFPs stays false
                        // and that template is skipped.
                        allowFPs = acDevices.IsGetFingerPrintsSet(acDevices.GetAllDevices(), deviceID);
                            }
                        catch (Exception ex)
                        {
                           _acTrack.AccessLogger.Error("error getFingerPrints: ",ex);
                        }
                        if (allowFPs)
                        {
                            successFinger = dev.SetEnrollData(enrollNumber, fpEmp.Index, 0, fpEmp.TemplateStr, Convert.ToInt32(fpEmp.Password));
                            _acTrack.AccessLogger.Debug(string.Format("result send finger {0} for device: {1}", fpEmp.Index, successFinger));
                            // The half-second pause after each template write, here and in the
                            // default branch, spaces out consecutive writes to the device.
                            Thread.Sleep(500);
                        }
                        else
                            _acTrack.AccessLogger.Debug("device is inbio but has fingerprint disable, ignore");
                    }
                    else
                    {
                        successFinger = dev.SetEnrollData(enrollNumber, fpEmp.Index, 0, fpEmp.TemplateStr, Convert.ToInt32(fpEmp.Password));
                        _acTrack.AccessLogger.Debug(string.Format("result send finger {0} for device: {1}", fpEmp.Index, successFinger));
                        Thread.Sleep(500);
                    }
                    // RefreshData is called after every template, including the branches that sent
                    // nothing.
                    dev.RefreshData();
                }


                //enviar imagem da face
                if (hasFace)
                {

                    Faces emf = new Faces();
                    // Only the first face in the list is written; 50 is passed through unchanged,
                    // and the last argument is the template string's length.
                    ArrayList arrListFace = emf.BuildFaceList(enrollNumber.ToString(), dtFace, Devices.DeviceType.FACE);
                    if (arrListFace.Count > 0)
                    {
                        dev.SetFace(dev.MachineNumber, enrollNumber,
                            50, ((Faces)arrListFace[0]).TemplateStr, ((Faces)arrListFace[0]).TemplateStr.Length);
                    }
                }
                // This device family gets the whole user, card and all filtered templates in one
                // SetCompleteUserInfo call, after the separate SetUserInfo call above.
                if (dev.DeviceType == DeviceConnection.DevicesType.BIO_ENTRY_P ||
                   dev.DeviceType == DeviceConnection.DevicesType.BIO_ENTRY_W ||
                   dev.DeviceType == DeviceConnection.DevicesType.BIO_K20_H ||
                   dev.DeviceType == DeviceConnection.DevicesType.BIO_K20_T ||
                   dev.DeviceType == DeviceConnection.DevicesType.BIO_SALLIS ||
                   dev.DeviceType == DeviceConnection.DevicesType.BIO_LITE2 ||
                   dev.DeviceType == DeviceConnection.DevicesType.BIO_K20_AC ||
                   dev.DeviceType == DeviceConnection.DevicesType.BIO_K40 ||
                   dev.DeviceType == DeviceConnection.DevicesType.BIO_K40_DS ||
                   dev.DeviceType == DeviceConnection.DevicesType.F7 ||
                   dev.DeviceType == DeviceConnection.DevicesType.F7OLD)
                {
                    // Every template is packed into a fixed 768-byte slot for FingerprintsToBytes;
                    // the user privilege passed to SetCompleteUserInfo is the privilege parameter.
                    int templateSize = 768;
                    int passwordInt = -1;
                    try
                    {
                        // password is already an int, so passwordInt always equals it and the -1
                        // default is not used.
                        passwordInt = Convert.ToInt32(password);
                    }
                    catch
                    {
                    }
                    // 255 is sent unless, under the FCP setting, a schedule is found whose time
                    // zone has a NumberTimeZones other than 1. For example, 3 sends 3, while 1
                    // keeps 255.
                    int speedTimeZone = 255;
                    bool completeUserInfo = true;

                    // A missing FCP setting reads as false, so complete info is then always sent
                    // with 255. Any text other than true or false makes Convert.ToBoolean throw,
                    // and that exception is not caught here.
                    if (Convert.ToBoolean(ConfigurationManager.AppSettings["FCP"]))
                    {
                        completeUserInfo = false;
                        Schedules sch = new Schedules();
                        DataTable dtSchVisitor = sch.GetTimeZonesVisitorsSchedulesDate(idVisitor, deviceID, DateTime.Now);
                        if (dtSchVisitor != null && dtSchVisitor.Rows.Count > 0)
                        {
                            completeUserInfo = true;
                            AccessTimeZone time = new AccessTimeZone();
                            time.LoadAccessTimeZone(dtSchVisitor.Rows[0]["idTimeZones"].ToString());
                            if (time.NumberTimeZones != 1)
                            {
                                speedTimeZone = time.NumberTimeZones;
                            }
                        }
                        else
                        {
                            // Unlike the earlier date lookup, only the visitor's first group row
                            // is tried. If neither the visitor nor that group has a schedule,
                            // completeUserInfo stays false and success keeps the SetUserInfo
                            // result.
                            Groups group = new Groups();
                            DataTable dtGroup = group.GetAllGroupsFromOneVisitor(idVisitor);
                            if (dtGroup != null && dtGroup.Rows.Count > 0)
                            {
                                string idGroups = dtGroup.Rows[0]["idGroups"].ToString();

                                dtSchVisitor = sch.GetTimeZonesGroupsSchedulesDate(idGroups, deviceID, DateTime.Now);
                                if (dtSchVisitor != null && dtSchVisitor.Rows.Count > 0)
                                {
                                    completeUserInfo = true;
                                    AccessTimeZone time = new AccessTimeZone();
                                    time.LoadAccessTimeZone(dtSchVisitor.Rows[0]["idTimeZones"].ToString());
                                    if (time.NumberTimeZones != 1)
                                    {
                                        speedTimeZone = time.NumberTimeZones;
                                    }
                                }
                            }
                        }
                    }
                    if (completeUserInfo)
                    {
                        success = dev.SetCompleteUserInfo(enrollNumber, userName, passwordInt, hasAccess, privilege, cardNumber, arrListFinger.Count, this.FingerprintsToBytes(arrListFinger, templateSize), cardType, speedTimeZone, new byte[0]);
                    }
                }
                // The time-zone and door authorization step runs only after a successful write and
                // uses the same schedule table that supplied the dates. For devices other than
                // InBio or C3 it does nothing.
                if (success)
                {
                    ScheduleToInBioVisitor(dev, idVisitor, enrollNumber, doorsInBio, dtSchVist);
                    return true;
                }
                else
                    return false;
            }
            else
                return false;
        }
    }
}
