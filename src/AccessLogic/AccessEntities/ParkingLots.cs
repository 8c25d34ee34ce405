/*
 * Loads a parking lot's maximum capacity and current occupation, either by the lot's id or through
 * the ParkingLotsDevices link of a device; both queries feed the same Load.
 */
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
            Load(DataBase.Query("SELECT maxCapacity, actualOcupation FROM ParkingLots WHERE idParkingLots = @id", "@id", idParkingLots));
        }

        /// <summary>Loads the parking lot whose entries and exits the device controls.</summary>
        public void LoadParkingLotsDataByDevice(string idDevice)
        {
            Load(DataBase.Query("SELECT p.maxCapacity, p.actualOcupation FROM ParkingLots p JOIN ParkingLotsDevices d ON d.idParkingLots = p.idParkingLots " +
                                "WHERE d.idDevices = @idDevice", "@idDevice", idDevice));
        }

        /// <summary>
        /// With no matching row the two properties keep their previous values (0 on a new object);
        /// with several rows only the first one is used.
        /// </summary>
        private void Load(DataTable lot)
        {
            if (lot.Rows.Count > 0)
            {
                MaxCapacity = Convert.ToInt32(lot.Rows[0]["maxCapacity"]);
                ActualOcupation = Convert.ToInt32(lot.Rows[0]["actualOcupation"]);
            }
        }
    }
}
