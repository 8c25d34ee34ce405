using System;
using System.Data;
using AccessLogic.AccessCore;
using AccessLogic.AccessDevices;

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

        public static bool IsHoliday(DateTime date)
        {
            return Convert.ToInt32(DataBase.Scalar("SELECT COUNT(*) FROM Holidays WHERE holidayDate = @day", "@day", date.Date)) > 0;
        }

        /// <summary>
        /// True when a time zone of the schedules covers the time of the date: on an entry door from
        /// toleranceEntry minutes before its start, on an exit door until toleranceOut minutes after its end.
        /// </summary>
        public static bool CoversTime(DataTable schedules, DateTime date, Doors door, int toleranceEntry, int toleranceOut)
        {
            TimeSpan before = TimeSpan.FromMinutes(door.DoorMovimentType == Parameters.oidDoorMovimentTypeEntry ? toleranceEntry : 0);
            TimeSpan after = TimeSpan.FromMinutes(door.DoorMovimentType == Parameters.oidDoorMovimentTypeExit ? toleranceOut : 0);
            foreach (DataRow schedule in schedules.Rows)
            {
                AccessTimeZone timeZone = new AccessTimeZone();
                timeZone.LoadAccessTimeZone(schedule["idTimeZones"].ToString());
                if (date.TimeOfDay >= timeZone.StartTime - before && date.TimeOfDay <= timeZone.EndTime + after)
                    return true;
            }
            return false;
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
