/*
 * Returns the first restrict time zone of a device in idTimeZones order, as text, or "-1" when the
 * device has none.
 */
using System;
using System.Data;
using AccessLogic.AccessCore;

namespace AccessLogic.AccessEntities
{
    public class DeviceRestrictTimezone
    {
        /// <summary>The time zone a device restricts everyone to, "-1" when none.</summary>
        public string GetFirstDeviceRestrictTimezone(string idDevice)
        {
            DataTable zones = DataBase.Query("SELECT idTimeZones FROM DevicesRestrictTimeZones WHERE idDevices = @id ORDER BY idTimeZones", "@id", idDevice);
            return zones.Rows.Count == 0 ? "-1" : zones.Rows[0]["idTimeZones"].ToString();
        }
    }
}
