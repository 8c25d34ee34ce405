using System;
using System.Data;
using AccessLogic.AccessCore;

namespace AccessLogic.AccessEntities
{
    public class Zones
    {
        public DataTable getAccessZonesByCode(string code)
        {
            throw new NotImplementedException();
        }

        public DataTable GetAllAccessZonesDevices(string idAccessZones)
        {
            throw new NotImplementedException();
        }

        public DataTable GetAllAccessZonesEnabled()
        {
            throw new NotImplementedException();
        }
    }
}
