/*
 * Holds one employee movement at a door and writes it through Moviments.AddMoviment;
 * HasEmployeeAccess in Employees fills it with the full constructor.
 */
using System;
using AccessLogic.AccessCore;
using AccessLogic.AccessDevices;

namespace AccessLogic.AccessEntities
{
    /// <summary>An employee's movement at a door, stored as a Moviments row by AddMoveDB.</summary>
    public class EmployeeMoviments
    {
        public string IdEmployee { get; set; }
        public DateTime MovimentDate { get; set; }
        public string MovimentType { get; set; } = "";
        public string MovimentsDirectionType { get; set; } = "";
        public string InfoString { get; set; } = "";
        public string IdDevice { get; set; }
        public int IdDoor { get; set; }

        /// <summary>
        /// Leaves IdEmployee and IdDevice null and IdDoor 0.
        /// </summary>
        public EmployeeMoviments()
        {
        }

        /// <summary>
        /// Keeps only the employee, date, movement type, info text, door id, direction and device;
        /// door must not be null, since its IdDoor is read.
        /// </summary>
        public EmployeeMoviments(string idEmployee, int day, int month, int year, DateTime movimentDate, string idMovimentsType,
                                 string idVerifyMethod, string workCode, bool manual, string infoString, Doors door,
                                 string idMovimentsDirection, int doorID, bool accessDoneByDoor, bool reset, int eventType, string idDevice)
        {
            IdEmployee = idEmployee;
            MovimentDate = movimentDate;
            MovimentType = idMovimentsType;
            InfoString = infoString;
            IdDoor = door.IdDoor;
            MovimentsDirectionType = idMovimentsDirection;
            IdDevice = idDevice;
        }

        public void AddMoveDB()
        {
            Moviments.AddMoviment(IdEmployee, null, null, MovimentDate, MovimentType, MovimentsDirectionType, IdDevice, IdDoor, InfoString);
        }
    }
}
