/*
 * Loads the doors of one device from the Doors table into Doors objects keyed by door number, each
 * carrying its relays and its entry or exit movement type.
 */
using System;
using System.Collections;
using System.Data;
using AccessLogic.AccessCore;

namespace AccessLogic.AccessDevices
{
    public class Doors
    {
        public enum DoorMovType
        {
            Entry,
            Exit
        }

        public int IdDoor { get; set; }
        public string DoorName { get; set; } = "";
        /// <summary>Parameters.oidDoorMovimentTypeEntry or oidDoorMovimentTypeExit.</summary>
        public string DoorMovimentType { get; set; } = "";
        /// <summary>The movement type a terminal reported for this read, "-1" when none.</summary>
        public string MovimentType { get; set; } = "-1";
        public int RelayNumber { get; set; }
        public int RelayDenyNumber { get; set; }

        /// <summary>The doors of a device: door number → Doors.</summary>
        public static Hashtable LoadDeviceDoors(string idDevice)
        {
            Hashtable doors = new Hashtable();
            foreach (DataRow row in DataBase.Query("SELECT * FROM Doors WHERE idDevices = @idDevice", "@idDevice", idDevice).Rows)
            {
                // Keys are boxed ints, so a lookup must use an int: doors[2] finds door 2,
                // doors["2"] finds nothing. A repeated door number keeps the last row.
                doors[Convert.ToInt32(row["doorNumber"])] = new Doors
                {
                    IdDoor = Convert.ToInt32(row["idDoors"]),
                    DoorName = row["doorName"].ToString(),
                    DoorMovimentType = row["doorMovimentType"].ToString(),
                    RelayNumber = Convert.ToInt32(row["relayNumber"]),
                    RelayDenyNumber = Convert.ToInt32(row["relayDenyNumber"])
                };
            }
            // A device with no Doors rows gives an empty Hashtable.
            return doors;
        }
    }
}
