using System;
using System.Data;
using AccessLogic.AccessCore;

namespace AccessLogic.AccessEntities
{
    public class Schedules
    {
        /// <summary>
        /// The schedules of one person or group (column owner = id) on one device whose dates cover
        /// the date: idTimeZones, startDate, endDate. An end date counts for its whole day.
        /// </summary>
        private static DataTable OnDate(string owner, string id, string idDevice, DateTime date)
        {
            return DataBase.Query("SELECT idTimeZones, startDate, endDate FROM Schedules WHERE " + owner + " = @id AND idDevices = @idDevice " +
                                  "AND startDate <= @date AND endDate >= @day ORDER BY startDate",
                                  "@id", id, "@idDevice", idDevice, "@date", date, "@day", date.Date);
        }

        public DataTable GetTimeZonesEmployeesSchedulesFromEmployeeAndDeviceAndDate(string idEmployee, DateTime date, string idDevice)
        {
            return OnDate("idEmployees", idEmployee, idDevice, date);
        }

        public DataTable GetTimeZonesVisitorsSchedulesDate(string idVisitor, string idDevice, DateTime date)
        {
            return OnDate("idVisitors", idVisitor, idDevice, date);
        }

        public DataTable GetTimeZonesGroupsSchedulesDate(string idGroups, string idDevice, DateTime date)
        {
            return OnDate("idGroups", idGroups, idDevice, date);
        }

        /// <summary>The employee's schedules on any device that overlap the period.</summary>
        public DataTable GetAllEmployeeAccessSchedulesFromEmployeePeriode(string idEmployee, DateTime start, DateTime end)
        {
            return DataBase.Query("SELECT * FROM Schedules WHERE idEmployees = @id AND startDate <= @end AND endDate >= @start ORDER BY startDate",
                                  "@id", idEmployee, "@start", start.Date, "@end", end);
        }
    }
}
