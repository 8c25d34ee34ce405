using System;
using System.Data;
using AccessLogic.AccessCore;

namespace AccessLogic.AccessEntities
{
    public class Zones
    {
        public DataTable getAccessZonesByCode(string code)
        {
            return DataBase.Query("SELECT * FROM AccessZones WHERE code = @code ORDER BY idAccessZones", "@code", code);
        }

        public DataTable GetAllAccessZonesDevices(string idAccessZones)
        {
            return DataBase.Query("SELECT idDevices FROM AccessZonesDevices WHERE idAccessZones = @id ORDER BY idDevices", "@id", idAccessZones);
        }

        public DataTable GetAllAccessZonesEnabled()
        {
            return DataBase.Query("SELECT * FROM AccessZones WHERE enable = @enable ORDER BY idAccessZones", "@enable", true);
        }
    }
}
