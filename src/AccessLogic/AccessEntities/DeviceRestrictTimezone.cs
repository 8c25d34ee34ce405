using System;
using AccessLogic.AccessCore;

namespace AccessLogic.AccessEntities
{
    public class DeviceRestrictTimezone
    {
        /// <summary>The time zone a device restricts everyone to, "-1" when none.</summary>
        public string GetFirstDeviceRestrictTimezone(string idDevice)
        {
            throw new NotImplementedException();
        }
    }
}
