/*
 * Looks up employees by id, number or RFID card, reads and writes their rows and side tables, and
 * decides whether an employee may pass a door. LoadEmployeeData fills IdEmployees, Enable and
 * HasAccess for a number, and HasEmployeeAccess reads those fields, so the load must come first
 * for the same number. HasEmployeeAccess then records the attempt, granted or denied, as an
 * EmployeeMoviments row. The queue tables EmployeesToDelete, EmployeesToReactivate and
 * UsersToProcess are read in one call and emptied or closed one row at a time.
 */
using System;
using System.Collections;
using System.Data;
using AccessLogic.AccessCore;
using AccessLogic.AccessDevices;

namespace AccessLogic.AccessEntities
{
    public class Employees
    {
        public string IdEmployees { get; set; } = "";
        public string Name { get; set; } = "";
        public bool Enable { get; set; }
        public bool HasAccess { get; set; }
        /// <summary>
        /// Replaced on each HasEmployeeAccess call by the movement that call recorded.
        /// </summary>
        public EmployeeMoviments EmpMoviments { get; set; } = new EmployeeMoviments();

        /// <summary>The condition the onlyEnabled flag of the person lookups adds (parameter @enable).</summary>
        internal static string Enabled(bool onlyEnabled)
        {
            // Callers pass @enable = true in every lookup; it only takes effect when onlyEnabled
            // appends the condition.
            return onlyEnabled ? " AND enable = @enable" : "";
        }

        public DataTable GetEmployee(string idEmployee, bool onlyEnabled)
        {
            return DataBase.Query("SELECT * FROM Employees WHERE idEmployees = @id" + Enabled(onlyEnabled), "@id", idEmployee, "@enable", true);
        }

        public DataTable GetEmployeeFromNumber(int number, bool onlyEnabled)
        {
            return DataBase.Query("SELECT * FROM Employees WHERE number = @number" + Enabled(onlyEnabled), "@number", number, "@enable", true);
        }

        /// <summary>The id of the employee with that number, "-1" when there is none.</summary>
        public string GetIdEmployee(int number)
        {
            object id = DataBase.Scalar("SELECT idEmployees FROM Employees WHERE number = @number", "@number", number);
            // Scalar gives null when no employee has the number; when several do, the first row
            // returned is used.
            return id == null ? "-1" : id.ToString();
        }

        /// <summary>Every employee, with its id in the column "id".</summary>
        public DataTable GetAllEmployees(string filter)
        {
            return DataBase.Query("SELECT idEmployees AS id, number, name FROM Employees ORDER BY number");
        }

        /// <summary>
        /// Per employee (all when filter is "", else the one with that id): idEmployees, number,
        /// privilege and whether it has a password, an active card and a fingerprint.
        /// </summary>
        public DataTable GetEmployeesDetailAccess(string filter)
        {
            // The password, card and fingerPrint columns are flags, not the data, and a card
            // counts only when active. A filter of "" matches every row through @filter = ''.
            return DataBase.Query("SELECT idEmployees, number, privilege, " +
                                  "CASE WHEN password IS NULL OR password = '' THEN @no ELSE @yes END AS password, " +
                                  "CASE WHEN EXISTS (SELECT * FROM Cards c WHERE c.idEmployees = e.idEmployees AND c.active = @yes) THEN @yes ELSE @no END AS card, " +
                                  "CASE WHEN EXISTS (SELECT * FROM FingerPrints f WHERE f.idEmployees = e.idEmployees) THEN @yes ELSE @no END AS fingerPrint " +
                                  "FROM Employees e WHERE @filter = '' OR idEmployees = @filter ORDER BY number",
                                  "@yes", true, "@no", false, "@filter", filter);
        }

        public DataTable GetEmployeeByRfidCardNumber(string card, bool onlyEnabled)
        {
            // Any card with that number matches, active or not, and an employee with several
            // matching cards still appears once.
            return DataBase.Query("SELECT * FROM Employees WHERE idEmployees IN (SELECT idEmployees FROM Cards WHERE number = @card)" + Enabled(onlyEnabled),
                                  "@card", card, "@enable", true);
        }

        public DataTable GetTagOfEmployee(string idEmployee)
        {
            return DataBase.Query("SELECT number FROM EmployeesTags WHERE idEmployees = @id ORDER BY idEmployeesTags", "@id", idEmployee);
        }

        public DataTable GetEmployeesDependencies(string idEmployee)
        {
            return DataBase.Query("SELECT indexNumber, number FROM EmployeesDependencies WHERE idEmployees = @id ORDER BY indexNumber", "@id", idEmployee);
        }

        public string GetEmployeeGroupFromNumber(int number)
        {
            object idGroups = DataBase.Scalar("SELECT idGroups FROM Employees WHERE number = @number", "@number", number);
            // A missing employee and a NULL idGroups both give "", since DBNull.ToString() is
            // empty.
            return idGroups == null ? "" : idGroups.ToString();
        }

        public DataTable DB_GetEmployeeTimeZone(string idEmployee)
        {
            // The column comes back named idTimezones, with a lowercase z.
            return DataBase.Query("SELECT idTimeZones AS idTimezones FROM Employees WHERE idEmployees = @id", "@id", idEmployee);
        }

        public void UpdateEmployee(string idEmployee, bool hasAccess)
        {
            DataBase.Execute("UPDATE Employees SET hasAccess = @hasAccess WHERE idEmployees = @id", "@hasAccess", hasAccess, "@id", idEmployee);
        }

        public DataTable GetEmployeesToDelete()
        {
            return DataBase.Query("SELECT number FROM EmployeesToDelete");
        }

        public void DeleteEmployeesToDelete(string number)
        {
            // The number arrives as text and is converted here; text that is not an integer throws
            // FormatException before any delete.
            DataBase.Execute("DELETE FROM EmployeesToDelete WHERE number = @number", "@number", Convert.ToInt32(number));
        }

        public DataTable GetEmployeesToReactivate()
        {
            return DataBase.Query("SELECT number FROM EmployeesToReactivate");
        }

        public void DeleteEmployeesToReactivate(string number)
        {
            DataBase.Execute("DELETE FROM EmployeesToReactivate WHERE number = @number", "@number", Convert.ToInt32(number));
        }

        public DataTable GetUsersToProcess()
        {
            return DataBase.Query("SELECT * FROM UsersToProcess WHERE processed = @processed", "@processed", false);
        }

        /// <summary>Closes the request with its status text, so GetUsersToProcess does not return it again.</summary>
        public void DeleteUsersToProcess(string idUsersToProcess, string status)
        {
            // Setting processed to true is what keeps the row out of the next GetUsersToProcess;
            // the row itself is not removed.
            DataBase.Execute("UPDATE UsersToProcess SET processed = @processed, status = @status WHERE idUsersToProcess = @id",
                             "@processed", true, "@status", status, "@id", idUsersToProcess);
        }

        /// <summary>The number of every employee and every visitor (int) → its id.</summary>
        public Hashtable GetExistentAccessUsers()
        {
            Hashtable users = new Hashtable();
            // Employee and visitor numbers share one key space: when both have the same number,
            // the row read later replaces the earlier id, and no ORDER BY fixes which that is.
            // Keys are boxed ints.
            foreach (DataRow row in DataBase.Query("SELECT number, idEmployees AS id FROM Employees UNION ALL SELECT number, idVisitors FROM Visitors").Rows)
                users[Convert.ToInt32(row["number"])] = row["id"].ToString();
            return users;
        }

        public string AddOrUpdateEmployee(int number, string name, int sex, DateTime birthDate, string idDepartment, string idCategory,
                                          string idSchedule, DateTime admissionDate, string idCity, string idProfession, string idCountry,
                                          DateTime documentDate, string idNationality, string document, string taxNumber, string address,
                                          string idBirthCity, string idBirthCountry, string zipCode, string phone, string mobile,
                                          string email, string observations, string password, string extra1, string extra2, string extra3,
                                          string extra4, string extra5, string extra6, bool enable, string photo, string idGroups,
                                          bool isUser, string idManager, string deviceName, bool hasAccess, DateTime createdAt,
                                          bool isTemporary, bool isDeleted)
        {
            // Only the arguments that have a column are kept; the employee with that number is
            // updated, else a new one is added. "-1" when no row was written.
            string id = GetIdEmployee(number);
            // Example: number 12345 with no employee makes GetIdEmployee return "-1", so a new
            // Guid is made and the INSERT path is taken.
            bool isNew = id == "-1";
            if (isNew)
                id = Guid.NewGuid().ToString();
            // The update matches both id and number, so if the number no longer belongs to that id
            // by the time it runs, no row changes and written is 0.
            string sql = isNew ? "INSERT INTO Employees (idEmployees, number, name, deviceName, password, enable, idGroups, hasAccess) " +
                                 "VALUES (@id, @number, @name, @deviceName, @password, @enable, @idGroups, @hasAccess)"
                               : "UPDATE Employees SET name = @name, deviceName = @deviceName, password = @password, enable = @enable, " +
                                 "idGroups = @idGroups, hasAccess = @hasAccess WHERE idEmployees = @id AND number = @number";
            // One name/value list serves both statements, and each of them uses every pair.
            int written = DataBase.Execute(sql, "@id", id, "@number", number, "@name", name, "@deviceName", deviceName, "@password", password,
                                           "@enable", enable, "@idGroups", idGroups, "@hasAccess", hasAccess);
            return written == 1 ? id : "-1";
        }

        public void DelAllEmployeeRfidCards(string idEmployee)
        {
            DataBase.Execute("DELETE FROM Cards WHERE idEmployees = @id", "@id", idEmployee);
        }

        public void UpdateEmployeePassword(string idEmployee, string password)
        {
            DataBase.Execute("UPDATE Employees SET password = @password WHERE idEmployees = @id", "@password", password, "@id", idEmployee);
        }

        /// <summary>Loads the employee with that number; an unknown number leaves IdEmployees "".</summary>
        public void LoadEmployeeData(int number)
        {
            DataTable employee = DataBase.Query("SELECT * FROM Employees WHERE number = @number", "@number", number);
            // Fields are set only when a row is found, so on a reused instance an unknown number
            // keeps the values of the previous load.
            if (employee.Rows.Count > 0)
            {
                IdEmployees = employee.Rows[0]["idEmployees"].ToString();
                Name = employee.Rows[0]["name"].ToString();
                Enable = Convert.ToBoolean(employee.Rows[0]["enable"]);
                HasAccess = Convert.ToBoolean(employee.Rows[0]["hasAccess"]);
            }
        }

        public bool HasEmployeeAccess(int number, string idDevice, DateTime movimentDate, int verifyMethod, Doors accessDoor,
                                      bool allowAccessOnHolidays, bool accessDoneByDoor, int toleranceEntry, int toleranceOut,
                                      bool mustCheckAccessSchedules, bool isAntiPassback, int doorID, int eventType, string workCode)
        {
            // Checks run in order and the first failing one sets the reason; a disabled employee
            // on a holiday is denied for lack of access and the holiday check is never reached.
            // With isAntiPassback, a pass in the same direction as the last granted one, such as
            // two entries in a row, is denied.
            string reason = "";
            if (IdEmployees == "")
                reason = "Funcionário inexistente";
            else if (!Enable || !HasAccess)
                reason = "Funcionário sem acesso";
            else if (!allowAccessOnHolidays && Schedules.IsHoliday(movimentDate))
                reason = "Feriado";
            else if (mustCheckAccessSchedules && !Schedules.CoversTime(GetTimeZones(number, idDevice, movimentDate), movimentDate, accessDoor, toleranceEntry, toleranceOut))
                reason = "Fora do horário";
            else if (isAntiPassback && Moviments.GetLastGrantedDirection(IdEmployees, null) == Moviments.GetDoorDirection(accessDoor))
                reason = "Anti-passback";

            // The movement is built and stored for granted and denied attempts alike, with the
            // reason as its info text.
            EmpMoviments = new EmployeeMoviments(IdEmployees, movimentDate.Day, movimentDate.Month, movimentDate.Year, movimentDate,
                                                 reason == "" ? Parameters.oidMovimentsTypeAccessGranted : Parameters.oidMovimentsTypeAccessDenied,
                                                 verifyMethod.ToString(), workCode, false, reason, accessDoor, Moviments.GetDoorDirection(accessDoor),
                                                 doorID, accessDoneByDoor, false, eventType, idDevice);
            EmpMoviments.AddMoveDB();
            // True only when no check set a reason.
            return reason == "";
        }

        /// <summary>The employee's own schedules on the device at that date, else those of the employee's group.</summary>
        private DataTable GetTimeZones(int number, string idDevice, DateTime date)
        {
            Schedules schedules = new Schedules();
            DataTable own = schedules.GetTimeZonesEmployeesSchedulesFromEmployeeAndDeviceAndDate(IdEmployees, date, idDevice);
            // Own schedules are found by IdEmployees and the group by number; when the employee
            // has any own schedule the group's are not read at all.
            return own.Rows.Count > 0 ? own : schedules.GetTimeZonesGroupsSchedulesDate(GetEmployeeGroupFromNumber(number), idDevice, date);
        }
    }
}
