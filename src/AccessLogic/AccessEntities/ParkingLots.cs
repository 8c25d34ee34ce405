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
            DataTable lots = DataBase.Query("SELECT maxCapacity, actualOcupation FROM ParkingLots WHERE idParkingLots = @id", "@id", idParkingLots);
            if (lots.Rows.Count > 0)
            {
                MaxCapacity = Convert.ToInt32(lots.Rows[0]["maxCapacity"]);
                ActualOcupation = Convert.ToInt32(lots.Rows[0]["actualOcupation"]);
            }
        }

        /// <summary>Loads the parking lot whose entries and exits the device controls.</summary>
        public void LoadParkingLotsDataByDevice(string idDevice)
        {
            DataTable lot = DataBase.Query("SELECT p.maxCapacity, p.actualOcupation FROM ParkingLots p JOIN ParkingLotsDevices d ON d.idParkingLots = p.idParkingLots " +
                                           "WHERE d.idDevices = @idDevice", "@idDevice", idDevice);
            if (lot.Rows.Count > 0)
            {
                MaxCapacity = Convert.ToInt32(lot.Rows[0]["maxCapacity"]);
                ActualOcupation = Convert.ToInt32(lot.Rows[0]["actualOcupation"]);
            }
        }
    }
}
