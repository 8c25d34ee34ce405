/*
 * Holds the fixed oid strings that other code compares with lookup columns of the database, and
 * the settings of the Parameters table as properties. The constants need no instance. The
 * properties are filled only by LoadParameters, which the AccessTrack constructor calls once
 * before anything else uses them.
 */
using System;
using System.Data;
using AccessLogic.AccessCore;

namespace AccessLogic
{
    /// <summary>
    /// The fixed oids of the lookup rows (AccessTrack.sql) and the settings of the Parameters row.
    /// </summary>
    public class Parameters
    {
        /// <summary>
        /// Each command oid is a fixed string that has to equal the id of the command row with the
        /// same meaning, since it is compared as text.
        /// </summary>
        public const string oidCommandsConnect = "374230ad-acc5-4b9d-8be6-a3e42ca1b753";
        public const string oidCommandsDeleteAdministrators = "5837e1d1-072c-4341-b6d9-1711d5581fd7";
        public const string oidCommandsDeleteEvents = "85f07b97-c990-4c55-9e8f-959f15e27206";
        public const string oidCommandsDeleteMovements = "76ab6cba-94a0-4089-8293-19f2cc6e439f";
        public const string oidCommandsDeleteMulticard = "0b518e3d-8744-422a-ac7a-ab349b4f1b27";
        public const string oidCommandsDeleteUsers = "d3e513f5-0f61-4494-8564-91e2ac53459b";
        public const string oidCommandsDisconnect = "a64689a2-0e97-4702-afe0-e513f862c02f";
        public const string oidCommandsEnrollUsers = "790fe5e6-005a-4792-8e85-2df0e79e3d0b";
        public const string oidCommandsGetMovements = "6b0a86eb-9451-4c6d-8a3f-cb46599c61e5";
        public const string oidCommandsGetStatus = "9a28022c-8ebc-4548-8959-f7f0fb5f8080";
        public const string oidCommandsGetUsers = "7f50c6bb-589b-4df5-8a54-3d45eba58d52";
        public const string oidCommandsGrantAccess = "a19a3e77-8f80-4ef9-afb8-8f5f24bcf3e7";
        public const string oidCommandsReadCard = "1299a214-e3ec-47b4-9b44-a603609a7ec6";
        public const string oidCommandsReadConfig = "0f95b3fc-d897-40a1-be08-43545f12c0f4";
        public const string oidCommandsReadSystemInfo = "aca6816f-e980-49cd-8c3f-563fc73e32b4";
        public const string oidCommandsSendUser = "caccfae9-db3e-45f7-adc2-54e9364977d7";
        public const string oidCommandsSetAccessTime = "9bf3de97-3ed3-49bd-8fd4-fb67edb69b14";
        public const string oidCommandsSetClockTime = "87827229-f92d-4401-bbfe-8eea8e768cd7";
        public const string oidCommandsSetDeviceSchedule = "cf380720-baf8-417c-99ed-7950327c4911";
        public const string oidCommandsSetEvents = "49c6c3e2-73c2-4e89-9d95-3230ca88d927";
        public const string oidCommandsSetInbioData = "72e8944d-bfb6-4f2b-8799-fbb584ac4ae6";
        public const string oidCommandsSetMulticard = "871f6816-0ec0-4524-af86-64b596d6c444";
        public const string oidCommandsSetParameters = "b0b03a3c-8b72-4f83-9fc2-541a5b927de1";
        public const string oidCommandsSetSchedule = "2091ff90-bbf0-413c-9d34-84d1558e4808";
        public const string oidCommandsSetSystemInfo = "e41adecb-baac-42b4-9103-db096e12939a";
        public const string oidCommandsSetUserSchedule = "af152d69-cd53-41f5-ab88-1446e8be906d";
        /// <summary>
        /// Zones.UpdateOccupation filters on the granted type. It then counts people whose last
        /// direction equals oidMovimentsDirectionEntry, comparing the row value's ToString with ==,
        /// so the stored text has to match these strings exactly, including letter case and format.
        /// </summary>
        public const string oidMovimentsTypeAccessGranted = "f3451c9a-de88-4532-a682-ab12677ea174";
        public const string oidMovimentsTypeAccessDenied = "83688308-353b-44db-b186-d74466f48762";
        public const string oidMovimentsDirectionEntry = "ba052813-b4b8-4bb1-ae7b-facf941ee87e";
        public const string oidMovimentsDirectionExit = "72314b67-0c1d-4098-af10-013eeb134a1d";
        public const string oidDoorMovimentTypeEntry = "33e15009-2eab-4218-939e-e949938bd2ff";
        public const string oidDoorMovimentTypeExit = "ec4d4168-391c-4804-a195-86cad04e31e3";
        public const string oidSystemAuditTypeAction = "44a33827-0c03-499f-b3df-8d5ec384663d";
        public const string oidDepartment = "ba830d0b-6e9b-4ee3-8262-31cbfa2fad92";
        public const string oidCity = "d7964474-f529-4903-8877-1517c92661cb";
        public const string oidCountry = "fa776ee9-e191-472d-9d93-beba74a2763a";
        public const string oidNationality = "16e9f21f-1af3-4853-a586-12325ab2d8ad";
        public const string oidDocuments = "73caf45d-baea-4d02-875b-ace05e420877";
        public const string oidCardProfile = "863bd68b-6158-47c4-9d74-0b8f90604813";
        public const string oidFingerPrintTypeZK = "601a5d9c-ea72-4178-a7f9-87e1b1acf24b";
        public const string oidFingerPrintTypeAnviz = "1f2f84da-72d7-442d-b8fc-91ca67a925f1";
        public const string oidFingerPrintTypeSuprema = "4966c2b9-0691-4117-ab6d-727065faccce";

        /// <summary>
        /// These stay at their defaults (false, null, 0) until LoadParameters has run.
        /// </summary>
        public bool AllowAccessOnHolidays { get; set; }
        /// <summary>
        /// Kept as the column's text rather than parsed. A NULL column becomes an empty string,
        /// because DBNull's ToString gives "".
        /// </summary>
        public string AntiPassbackTime { get; set; }
        public bool CardBalanceControl { get; set; }
        public bool InemConverter { get; set; }
        public bool IsAntiPassback { get; set; }
        public bool IsAntiPassbackReset { get; set; }
        public bool LanvotixConverter { get; set; }
        public bool ParkingLotManager { get; set; }
        public int ToleranceEntry { get; set; }
        public int ToleranceOut { get; set; }

        public void LoadParameters()
        {
            // Only the first row is read. An empty Parameters table makes Rows[0] throw, and the
            // AccessTrack constructor fails with it.
            DataRow row = DataBase.Query("SELECT * FROM Parameters").Rows[0];
            // Convert.ToBoolean accepts a bool, a number (nonzero is true) or the text
            // "True"/"False" in any case. A NULL column arrives as DBNull and raises
            // InvalidCastException.
            AllowAccessOnHolidays = Convert.ToBoolean(row["allowAccessOnHolidays"]);
            AntiPassbackTime = row["antiPassbackTime"].ToString();
            CardBalanceControl = Convert.ToBoolean(row["cardBalanceControl"]);
            InemConverter = Convert.ToBoolean(row["inemConverter"]);
            IsAntiPassback = Convert.ToBoolean(row["isAntiPassback"]);
            IsAntiPassbackReset = Convert.ToBoolean(row["isAntiPassbackReset"]);
            LanvotixConverter = Convert.ToBoolean(row["lanvotixConverter"]);
            ParkingLotManager = Convert.ToBoolean(row["parkingLotManager"]);
            // Convert.ToInt32 rounds a fractional column value to the nearest whole number, with
            // ties going to the even one. Example: 2.5 becomes 2 and 3.5 becomes 4.
            ToleranceEntry = Convert.ToInt32(row["toleranceEntry"]);
            ToleranceOut = Convert.ToInt32(row["toleranceOut"]);
        }
    }
}
