using System;
using System.Data;
using AccessLogic.AccessCore;

namespace AccessLogic.AccessEntities
{
    public class ParkingLots
    {
        public int MaxCapacity { get; set; }
        public int ActualOcupation { get; set; }

        public void LoadParkingLotsData(string idParkingLots)
        {
            throw new NotImplementedException();
        }

        public void LoadParkingLotsDataByDevice(string idDevice)
        {
            throw new NotImplementedException();
        }
    }
}
