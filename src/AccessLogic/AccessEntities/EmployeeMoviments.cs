using System;
using AccessLogic.AccessCore;
using AccessLogic.AccessDevices;

namespace AccessLogic.AccessEntities
{
    public class EmployeeMoviments
    {
        public string MovimentType { get; set; } = "";
        public string MovimentsDirectionType { get; set; } = "";
        public string InfoString { get; set; } = "";

        public EmployeeMoviments()
        {
        }

        public EmployeeMoviments(string idEmployee, int day, int month, int year, DateTime movimentDate, string idMovimentsType,
                                 string idVerifyMethod, string workCode, bool manual, string infoString, Doors door,
                                 string idMovimentsDirection, int doorID, bool accessDoneByDoor, bool reset, int eventType, string idDevice)
        {
            throw new NotImplementedException();
        }

        public void AddMoveDB()
        {
            throw new NotImplementedException();
        }
    }
}
