/*
 * Turns movement type and direction oids from Parameters into the texts clients see, writes
 * movement rows, and reads them back: the last granted direction for anti-passback, an employee's
 * movement at an instant, and the rows a device delivered to MovimentsFromDevice. The static
 * members share no state; the instance methods each run a single query.
 */
using System;
using System.Data;
using AccessLogic.AccessCore;

namespace AccessLogic.AccessEntities
{
    public class Moviments
    {
        /// <summary>
        /// Keys for GetMovInfoString; EmployeeNotExists is the only member, so that method has a
        /// single text to give.
        /// </summary>
        public enum MovInfoString
        {
            EmployeeNotExists
        }

        /// <summary>The text shown to clients for a movement type oid.</summary>
        public static string GetMovimentTypeStr(string movimentType)
        {
            // Compares against the granted and denied oids in Parameters; any other value, null
            // included, falls through to the empty string.
            if (movimentType == Parameters.oidMovimentsTypeAccessGranted)
                return "Acesso permitido";
            if (movimentType == Parameters.oidMovimentsTypeAccessDenied)
                return "Acesso negado";
            return "";
        }

        /// <summary>The text shown to clients for a movement direction or door movement type oid.</summary>
        public static string GetMovimentDirectionStr(string movimentDirectionType)
        {
            // Movement-direction oids and door-movement-type oids share the same two words, so
            // either a stored direction or a door's DoorMovimentType can be passed; other values
            // give "".
            if (movimentDirectionType == Parameters.oidMovimentsDirectionEntry || movimentDirectionType == Parameters.oidDoorMovimentTypeEntry)
                return "Entrada";
            if (movimentDirectionType == Parameters.oidMovimentsDirectionExit || movimentDirectionType == Parameters.oidDoorMovimentTypeExit)
                return "Saída";
            return "";
        }

        public static string GetMovInfoString(MovInfoString info)
        {
            return "Utilizador inexistente";
        }

        /// <summary>The movement direction oid of a movement made through that door.</summary>
        public static string GetDoorDirection(AccessDevices.Doors door)
        {
            // Only an exit door maps to the exit direction; an entry door, or any other or unset
            // type, gives oidMovimentsDirectionEntry. HasVisitorAccess uses this both for the
            // stored direction and for the anti-passback comparison.
            return door.DoorMovimentType == Parameters.oidDoorMovimentTypeExit ? Parameters.oidMovimentsDirectionExit : Parameters.oidMovimentsDirectionEntry;
        }

        public static void AddMoviment(string idEmployee, string idVisitor, object number, DateTime movimentDate, string idMovimentsType,
                                       string idMovimentsDirection, string idDevice, int idDoor, string infoString)
        {
            // Each call inserts a new row under a fresh GUID, with no duplicate check here;
            // VisitorMoviments.AddMoveDB passes null for the employee id.
            DataBase.Execute("INSERT INTO Moviments (idMoviments, idEmployees, idVisitors, number, movimentDate, idMovimentsType, idMovimentsDirection, idDevices, idDoors, infoString) " +
                             "VALUES (@id, @idEmployee, @idVisitor, @number, @date, @type, @direction, @idDevice, @idDoor, @info)",
                             "@id", Guid.NewGuid().ToString(), "@idEmployee", idEmployee, "@idVisitor", idVisitor, "@number", number,
                             "@date", movimentDate, "@type", idMovimentsType, "@direction", idMovimentsDirection, "@idDevice", idDevice,
                             "@idDoor", idDoor, "@info", infoString);
        }

        /// <summary>The direction of the person's last granted movement, "" when there is none.</summary>
        public static string GetLastGrantedDirection(string idEmployee, string idVisitor)
        {
            // OR on the two ids lets one query serve employees and visitors; the caller passes
            // null for the side it lacks, and in SQL a comparison with NULL matches no row.
            // Descending date puts the latest granted movement first.
            DataTable last = DataBase.Query("SELECT idMovimentsDirection FROM Moviments WHERE (idEmployees = @idEmployee OR idVisitors = @idVisitor) " +
                                            "AND idMovimentsType = @granted ORDER BY movimentDate DESC",
                                            "@idEmployee", idEmployee, "@idVisitor", idVisitor, "@granted", Parameters.oidMovimentsTypeAccessGranted);
            // Only row 0 is read, so older granted movements play no part.
            return last.Rows.Count > 0 ? last.Rows[0]["idMovimentsDirection"].ToString() : "";
        }

        public DataTable GetMovimentByEmployeeAndDate(string idEmployee, DateTime date)
        {
            // Exact equality on movimentDate: only a movement at that very instant matches, not
            // any on the same day.
            return DataBase.Query("SELECT * FROM Moviments WHERE idEmployees = @idEmployee AND movimentDate = @date", "@idEmployee", idEmployee, "@date", date);
        }

        /// <summary>The movements imported from the device, oldest first; all false keeps only those not yet imported.</summary>
        public DataTable GetMovimentsFromDevice(string idDevice, bool all)
        {
            if (all)
            {
                return DataBase.Query("SELECT * FROM MovimentsFromDevice WHERE idDevices = @idDevice ORDER BY dwDate", "@idDevice", idDevice);
            }
            // Binds imported to false, so rows already flagged as imported drop out; the order
            // stays oldest first.
            return DataBase.Query("SELECT * FROM MovimentsFromDevice WHERE idDevices = @idDevice AND imported = @imported ORDER BY dwDate",
                                  "@idDevice", idDevice, "@imported", false);
        }

        /// <summary>Runs a batch of statements; the number of rows they changed.</summary>
        public int ExecuteQueries(string sql)
        {
            // The whole text goes to DataBase.Execute in one call with no parameters bound.
            return DataBase.Execute(sql);
        }
    }
}
