/*
 * Reads the Devices table and turns each row into a DeviceConnection keyed by its id, answers
 * per-device yes/no settings from a loaded copy of that table, drives door relays, records a
 * device's communication state and keeps the DevicesEmployees and DevicesVisitors link tables.
 * GetDeviceType and GetFingerPrintType chain a terminal model to the template make it reads.
 * IsTimeZoneDevice reads DtDevices, so LoadDevices has to run before it.
 */
using System;
using System.Collections;
using System.Data;
using AccessLogic.AccessCore;
using AccessLogic.AccessEntities;
using DeviceConnections;

namespace AccessLogic.AccessDevices
{
    /// <summary>
    /// The Devices table, the terminals built from it and the links between devices and people.
    /// </summary>
    public class Devices
    {
        /// <summary>
        /// Terminal families used to pick a fingerprint template make; GetDeviceType maps several
        /// models onto one member, such as every Inbio model onto ZKInbio460.
        /// </summary>
        public enum DeviceType
        {
            Anviz, AnviziT50, AnvizT58, AnvizUSB, BioEntry, BioEntryW, BioLite, BioStation, Biostation2,
            DStation, FACE, FacePass, FaceStation, GPRS, iClock, Innocomp, Kimaldi, KimaldiBiomax2,
            MarktraceNew, MarktraceNew2, MarktraceOld, Pegasus400, Promag, SupremaSFR410, SupremaUSB, T53,
            TA50, TimeTrack_MobileTerminal, TimetrackProV4, TimetrackProV8, Unknown, XPass, XPassSlim,
            XStation, ZKFingerBioMatrix, ZKFingerBioRFID, ZKFingerC3v10, ZKFingerUSBv10, ZKFingerUSBv910,
            ZKFingerXVScan, ZKiFace002, ZKInbio460, ZKWorkCodeAnalyser
        }

        /// <summary>The Devices table as loaded by LoadDevices.</summary>
        public DataTable DtDevices { get; set; }

        /// <summary>idDevices → DeviceConnection, disabled devices included.</summary>
        public Hashtable AllDevices { get; set; }

        public void LoadDevices()
        {
            DtDevices = GetAllDevices();
            // A new Hashtable replaces the old one on each load, so a reference taken earlier
            // keeps the previous set.
            AllDevices = new Hashtable();
            foreach (DataRow row in DtDevices.Rows)
            {
                // Keys are the id as a string, and a later row with the same id replaces the
                // earlier entry. Enum.Parse throws when devicesType or timeTrackDevicesType holds
                // a name that is not a member, and Convert throws on NULL columns, so one such row
                // stops the whole load.
                AllDevices[row["idDevices"].ToString()] = new DeviceConnection
                {
                    IdDevice = row["idDevices"].ToString(),
                    Name = row["name"].ToString(),
                    Ip = row["ip"].ToString(),
                    Port = Convert.ToInt32(row["port"]),
                    Enable = Convert.ToBoolean(row["enable"]),
                    DeviceType = (DeviceConnection.DevicesType)Enum.Parse(typeof(DeviceConnection.DevicesType), row["devicesType"].ToString()),
                    TimeTrackDeviceType = (DeviceConnection.TimeTrackDevicesType)Enum.Parse(typeof(DeviceConnection.TimeTrackDevicesType), row["timeTrackDevicesType"].ToString()),
                    MachineNumber = Convert.ToInt32(row["machineNumber"]),
                    SupremaMode = Convert.ToInt32(row["supremaMode"]),
                    IsIntegrated = Convert.ToBoolean(row["isIntegrated"]),
                    NeedCardConversion = Convert.ToBoolean(row["needCardConversion"]),
                    NeedSentTwoCards = Convert.ToBoolean(row["needSentTwoCards"]),
                    NumberToAddTwoCards = Convert.ToInt32(row["numberToAddTwoCards"]),
                    IsTimeDevice = Convert.ToBoolean(row["isTimeDevice"]),
                    DeleteMovimentsAfterImport = Convert.ToBoolean(row["deleteMovimentsAfterImport"])
                };
            }
        }

        public DataTable GetAllDevices()
        {
            return DataBase.Query("SELECT * FROM Devices ORDER BY idDevices");
        }

        public DataTable GetAllEnableDevices()
        {
            // Only rows with enable true, whereas AllDevices, built from GetAllDevices, keeps
            // disabled devices as well.
            return DataBase.Query("SELECT * FROM Devices WHERE enable = @enable ORDER BY idDevices", "@enable", true);
        }

        private static bool Flag(DataTable dtDevices, string idDevice, string column)
        {
            // Select takes a DataTable filter expression; doubling each single quote keeps an id
            // containing ' inside the string literal.
            DataRow[] rows = dtDevices.Select("idDevices = '" + idDevice.Replace("'", "''") + "'");
            // An id that is not in the table gives false rather than an error; a NULL in the
            // column makes Convert.ToBoolean throw.
            return rows.Length > 0 && Convert.ToBoolean(rows[0][column]);
        }

        public static bool MustDeviceProcessMoviments(DataTable dtDevices, string idDevice) { return Flag(dtDevices, idDevice, "processMoviments"); }
        public static bool IsManualClosing(DataTable dtDevices, string idDevice) { return Flag(dtDevices, idDevice, "manualClosing"); }
        public static bool IsParkingLotControler(DataTable dtDevices, string idDevice) { return Flag(dtDevices, idDevice, "parkingLotControler"); }
        public bool IsGetFingerPrintsSet(DataTable dtDevices, string idDevice) { return Flag(dtDevices, idDevice, "getFingerPrints"); }
        public bool IsGetFacesSet(DataTable dtDevices, string idDevice) { return Flag(dtDevices, idDevice, "getFaces"); }
        public bool IsGetPalmSet(DataTable dtDevices, string idDevice) { return Flag(dtDevices, idDevice, "getPalms"); }
        /// <summary>
        /// Unlike the other flags it reads the DtDevices property, which is null until LoadDevices
        /// has run.
        /// </summary>
        public bool IsTimeZoneDevice(DeviceConnection device) { return Flag(DtDevices, device.IdDevice, "isTimeZoneDevice"); }

        /// <summary>Opens the door's relay.</summary>
        public void GrantAccess(string idDevice, DeviceConnection device, int relayNumber, bool manualClosing, int openSeconds)
        {
            device.OpenRelay(relayNumber);
        }

        /// <summary>Drives the deny relay of the door, when it has one.</summary>
        public void DenyAccess(string idDevice, DeviceConnection device, int relayDenyNumber)
        {
            // A deny relay number of 0 or below means the door has no deny relay, and nothing is
            // sent to the device.
            if (relayDenyNumber > 0)
                device.OpenRelay(relayDenyNumber);
        }

        public void UpdateLastCommunication(string idDevice)
        {
            // Stamps the local clock of this machine, not the terminal's time.
            DataBase.Execute("UPDATE Devices SET lastCommunication = @now WHERE idDevices = @idDevice", "@now", DateTime.Now, "@idDevice", idDevice);
        }

        public void UpdateConnected(string idDevice, bool connected)
        {
            DataBase.Execute("UPDATE Devices SET connected = @connected WHERE idDevices = @idDevice", "@connected", connected, "@idDevice", idDevice);
        }

        public DataTable GetInbioDoorName(string idDevice, int doorID)
        {
            // An empty table when the device has no door with that number.
            return DataBase.Query("SELECT doorName FROM Doors WHERE idDevices = @idDevice AND doorNumber = @door", "@idDevice", idDevice, "@door", doorID);
        }

        #region Device and person links

        public bool IsUserAlreadyInDevice(string idDevice, string idEmployee)
        {
            // COUNT always returns one row, so the scalar is not null here; any count above 0
            // means the link exists.
            return Convert.ToInt32(DataBase.Scalar("SELECT COUNT(*) FROM DevicesEmployees WHERE idDevices = @idDevice AND idEmployees = @idEmployee",
                                                   "@idDevice", idDevice, "@idEmployee", idEmployee)) > 0;
        }

        public void AddUserToDevice(string idDevice, string idEmployee)
        {
            // Inserts without a duplicate check; IsUserAlreadyInDevice tells whether the link is
            // already there.
            DataBase.Execute("INSERT INTO DevicesEmployees (idDevices, idEmployees) VALUES (@idDevice, @idEmployee)", "@idDevice", idDevice, "@idEmployee", idEmployee);
        }

        public void DelUserInDevice(string idDevice, string idEmployee)
        {
            DataBase.Execute("DELETE FROM DevicesEmployees WHERE idDevices = @idDevice AND idEmployees = @idEmployee", "@idDevice", idDevice, "@idEmployee", idEmployee);
        }

        public DataTable GetUsersInDevice(string idDevice)
        {
            return DataBase.Query("SELECT idEmployees FROM DevicesEmployees WHERE idDevices = @idDevice", "@idDevice", idDevice);
        }

        public bool IsVisitorAlreadyInDevice(string idDevice, string idVisitor)
        {
            return Convert.ToInt32(DataBase.Scalar("SELECT COUNT(*) FROM DevicesVisitors WHERE idDevices = @idDevice AND idVisitors = @idVisitor",
                                                   "@idDevice", idDevice, "@idVisitor", idVisitor)) > 0;
        }

        /// <summary>
        /// Takes the visitor id first and the device id second, the reverse of the employee link
        /// methods.
        /// </summary>
        public void AddVisitorToDevice(string idVisitor, string idDevice)
        {
            DataBase.Execute("INSERT INTO DevicesVisitors (idDevices, idVisitors) VALUES (@idDevice, @idVisitor)", "@idDevice", idDevice, "@idVisitor", idVisitor);
        }

        public void DelVisitorInDevice(string idVisitor, string idDevice)
        {
            DataBase.Execute("DELETE FROM DevicesVisitors WHERE idDevices = @idDevice AND idVisitors = @idVisitor", "@idDevice", idDevice, "@idVisitor", idVisitor);
        }

        public DataTable GetVisitorsInDevice(string idDevice)
        {
            return DataBase.Query("SELECT idVisitors FROM DevicesVisitors WHERE idDevices = @idDevice", "@idDevice", idDevice);
        }

        public void DeleteAllUsersInDevice(string idDevice)
        {
            // Each statement runs on its own connection with no shared transaction, so if the
            // second fails the employee links are already deleted.
            DataBase.Execute("DELETE FROM DevicesEmployees WHERE idDevices = @idDevice", "@idDevice", idDevice);
            DataBase.Execute("DELETE FROM DevicesVisitors WHERE idDevices = @idDevice", "@idDevice", idDevice);
        }

        #endregion

        /// <summary>The device type of a terminal model; models with no clear counterpart are Unknown.</summary>
        public static DeviceType GetDeviceType(DeviceConnection.DevicesType deviceType)
        {
            // Example: INBIO8 gives ZKInbio460 and BIO_ENTRY_W gives BioEntryW; any model without
            // a case here gives Unknown.
            switch (deviceType)
            {
                case DeviceConnection.DevicesType.BIO_ENTRY_P:
                    return DeviceType.BioEntry;
                case DeviceConnection.DevicesType.BIO_ENTRY_W:
                    return DeviceType.BioEntryW;
                case DeviceConnection.DevicesType.BIO_LITE2:
                    return DeviceType.BioLite;
                case DeviceConnection.DevicesType.ZK_C3:
                    return DeviceType.ZKFingerC3v10;
                case DeviceConnection.DevicesType.ZK_INBIO:
                case DeviceConnection.DevicesType.INBIO4:
                case DeviceConnection.DevicesType.INBIO8:
                case DeviceConnection.DevicesType.Inbio5Slim:
                case DeviceConnection.DevicesType.Inbio5Standard:
                    return DeviceType.ZKInbio460;
                default:
                    return DeviceType.Unknown;
            }
        }

        /// <summary>The template make a device type reads: Anviz, Suprema, else ZK.</summary>
        public static FingerPrints.FPrintType GetFingerPrintType(DeviceType devType)
        {
            // Chained with GetDeviceType: INBIO4 → ZKInbio460 → ZK, BIO_LITE2 → BioLite → Suprema,
            // and Unknown also falls to ZK.
            switch (devType)
            {
                case DeviceType.Anviz:
                case DeviceType.AnviziT50:
                case DeviceType.AnvizT58:
                case DeviceType.AnvizUSB:
                    return FingerPrints.FPrintType.Anviz;
                case DeviceType.BioEntry:
                case DeviceType.BioEntryW:
                case DeviceType.BioLite:
                case DeviceType.BioStation:
                case DeviceType.Biostation2:
                case DeviceType.DStation:
                case DeviceType.FaceStation:
                case DeviceType.XPass:
                case DeviceType.XPassSlim:
                case DeviceType.XStation:
                case DeviceType.SupremaSFR410:
                case DeviceType.SupremaUSB:
                    return FingerPrints.FPrintType.Suprema;
                default:
                    return FingerPrints.FPrintType.ZK;
            }
        }
    }
}
