/*
 * Lists the panel devices, each paired with the parking lot it displays, as ParkingLotsPanels
 * objects read from the ParkingLotsPanels table.
 */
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

        /// <summary>Each panel device with the parking lot it shows.</summary>
        public List<ParkingLotsPanels> DB_GetDistinctPanelDevices()
        {
            List<ParkingLotsPanels> panels = new List<ParkingLotsPanels>();
            // DISTINCT drops repeated device-lot pairs only, so a device tied to two lots still
            // yields two entries, sorted by device id.
            foreach (DataRow row in DataBase.Query("SELECT DISTINCT idDevices, idParkingLots FROM ParkingLotsPanels ORDER BY idDevices").Rows)
            {
                panels.Add(new ParkingLotsPanels { IdDevices = row["idDevices"].ToString(), IdParkingLots = row["idParkingLots"].ToString() });
            }
            return panels;
        }
    }
}
