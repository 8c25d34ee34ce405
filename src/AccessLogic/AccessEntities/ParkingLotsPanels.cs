using System;
using System.Collections.Generic;
using System.Data;
using AccessLogic.AccessCore;

namespace AccessLogic.AccessEntities
{
    public class ParkingLotsPanels
    {
        public string IdParkingLots { get; set; }
        public string IdDevices { get; set; }

        public List<ParkingLotsPanels> DB_GetDistinctPanelDevices()
        {
            throw new NotImplementedException();
        }
    }
}
