/*
 * Reads access zones and their device links from the database, and keeps each zone's stored
 * occupation in step with today's granted movements. Every method runs one parameterised query
 * through DataBase. UpdateOccupation is the only method that also writes.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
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

        /// <summary>The zone with that id or, when the id is "", the zones the device belongs to.</summary>
        public DataTable GetAccessZones(string idDevice, string idAccessZones)
        {
            // With a non-empty id the @id = '' test is false, so idDevice plays no part. With ""
            // the query selects every zone that AccessZonesDevices links to that device.
            return DataBase.Query("SELECT * FROM AccessZones WHERE idAccessZones = @id OR (@id = '' AND idAccessZones IN " +
                                  "(SELECT idAccessZones FROM AccessZonesDevices WHERE idDevices = @idDevice))", "@id", idAccessZones, "@idDevice", idDevice);
        }

        /// <summary>
        /// Counts the people inside the zone, those whose last granted movement today on its devices is an
        /// entry, and stores the count as the zone's occupation.
        /// </summary>
        public int UpdateOccupation(string idAccessZones)
        {
            // Rows come ordered by movimentDate, so the loop below ends with each person's latest
            // direction. Only granted movements since midnight today count.
            DataTable movements = DataBase.Query("SELECT m.idEmployees, m.idVisitors, m.idMovimentsDirection FROM Moviments m JOIN AccessZonesDevices z ON z.idDevices = m.idDevices " +
                                                 "WHERE z.idAccessZones = @id AND m.movimentDate >= @today AND m.idMovimentsType = @granted ORDER BY m.movimentDate",
                                                 "@id", idAccessZones, "@today", DateTime.Today, "@granted", Parameters.oidMovimentsTypeAccessGranted);
            Hashtable lastDirection = new Hashtable();
            foreach (DataRow movement in movements.Rows)
                lastDirection[movement["idEmployees"] + "|" + movement["idVisitors"]] = movement["idMovimentsDirection"].ToString();
            int occupation = lastDirection.Values.Cast<string>().Count(direction => direction == Parameters.oidMovimentsDirectionEntry);
            // The count is written even when it is zero, so a zone with no movements today is
            // reset to 0.
            DataBase.Execute("UPDATE AccessZones SET occupation = @occupation WHERE idAccessZones = @id", "@occupation", occupation, "@id", idAccessZones);
            return occupation;
        }

        public DataTable GetAllAccessZonesEnabled()
        {
            return DataBase.Query("SELECT * FROM AccessZones WHERE enable = @enable ORDER BY idAccessZones", "@enable", true);
        }
    }
}
