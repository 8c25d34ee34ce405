using System;
using System.Data;
using AccessLogic.AccessCore;

namespace AccessLogic.AccessEntities
{
    public class Moviments
    {
        public enum MovInfoString
        {
            EmployeeNotExists
        }

        public static string GetMovimentTypeStr(string movimentType)
        {
            throw new NotImplementedException();
        }

        public static string GetMovimentDirectionStr(string movimentDirectionType)
        {
            throw new NotImplementedException();
        }

        public static string GetMovInfoString(MovInfoString info)
        {
            throw new NotImplementedException();
        }

        public DataTable GetMovimentByEmployeeAndDate(string idEmployee, DateTime date)
        {
            throw new NotImplementedException();
        }

        public DataTable GetMovimentsFromDevice(string idDevice, bool all)
        {
            throw new NotImplementedException();
        }

        public int ExecuteQueries(string sql)
        {
            throw new NotImplementedException();
        }
    }
}
