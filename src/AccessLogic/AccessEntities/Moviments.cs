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

        /// <summary>The movements imported from the device, oldest first; all false keeps only those not yet imported.</summary>
        public DataTable GetMovimentsFromDevice(string idDevice, bool all)
        {
            if (all)
            {
                return DataBase.Query("SELECT * FROM MovimentsFromDevice WHERE idDevices = @idDevice ORDER BY dwDate", "@idDevice", idDevice);
            }
            return DataBase.Query("SELECT * FROM MovimentsFromDevice WHERE idDevices = @idDevice AND imported = @imported ORDER BY dwDate",
                                  "@idDevice", idDevice, "@imported", false);
        }

        /// <summary>Runs a batch of statements; the number of rows they changed.</summary>
        public int ExecuteQueries(string sql)
        {
            return DataBase.Execute(sql);
        }
    }
}
