using System;
using System.Data;
using AccessLogic.AccessCore;

namespace AccessLogic.AccessEntities
{
    public class Schedules
    {
        public DataTable GetTimeZonesEmployeesSchedulesFromEmployeeAndDeviceAndDate(string idEmployee, DateTime date, string idDevice)
        {
            throw new NotImplementedException();
        }

        public DataTable GetTimeZonesVisitorsSchedulesDate(string idVisitor, string idDevice, DateTime date)
        {
            throw new NotImplementedException();
        }

        public DataTable GetTimeZonesGroupsSchedulesDate(string idGroups, string idDevice, DateTime date)
        {
            throw new NotImplementedException();
        }

        public DataTable GetAllEmployeeAccessSchedulesFromEmployeePeriode(string idEmployee, DateTime start, DateTime end)
        {
            throw new NotImplementedException();
        }
    }
}
