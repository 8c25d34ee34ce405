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
        public EmployeeMoviments EmpMoviments { get; set; } = new EmployeeMoviments();

        public DataTable GetEmployee(string idEmployee, bool onlyEnabled)
        {
            throw new NotImplementedException();
        }

        public DataTable GetEmployeeFromNumber(int number, bool onlyEnabled)
        {
            throw new NotImplementedException();
        }

        /// <summary>The id of the employee with that number, "-1" when there is none.</summary>
        public string GetIdEmployee(int number)
        {
            object id = DataBase.Scalar("SELECT idEmployees FROM Employees WHERE number = @number", "@number", number);
            return id == null ? "-1" : id.ToString();
        }

        /// <summary>Every employee, with its id in the column "id".</summary>
        public DataTable GetAllEmployees(string filter)
        {
            return DataBase.Query("SELECT idEmployees AS id, number, name FROM Employees ORDER BY number");
        }

        public DataTable GetEmployeesDetailAccess(string filter)
        {
            throw new NotImplementedException();
        }

        public DataTable GetEmployeeByRfidCardNumber(string card, bool onlyEnabled)
        {
            throw new NotImplementedException();
        }

        public DataTable GetTagOfEmployee(string idEmployee)
        {
            throw new NotImplementedException();
        }

        public DataTable GetEmployeesDependencies(string idEmployee)
        {
            throw new NotImplementedException();
        }

        public string GetEmployeeGroupFromNumber(int number)
        {
            throw new NotImplementedException();
        }

        public DataTable DB_GetEmployeeTimeZone(string idEmployee)
        {
            throw new NotImplementedException();
        }

        public void UpdateEmployee(string idEmployee, bool hasAccess)
        {
            throw new NotImplementedException();
        }

        public DataTable GetEmployeesToDelete()
        {
            throw new NotImplementedException();
        }

        public void DeleteEmployeesToDelete(string number)
        {
            throw new NotImplementedException();
        }

        public DataTable GetEmployeesToReactivate()
        {
            throw new NotImplementedException();
        }

        public void DeleteEmployeesToReactivate(string number)
        {
            throw new NotImplementedException();
        }

        public DataTable GetUsersToProcess()
        {
            throw new NotImplementedException();
        }

        public void DeleteUsersToProcess(string idUsersToProcess, string status)
        {
            throw new NotImplementedException();
        }

        public Hashtable GetExistentAccessUsers()
        {
            throw new NotImplementedException();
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
            throw new NotImplementedException();
        }

        public void DelAllEmployeeRfidCards(string idEmployee)
        {
            throw new NotImplementedException();
        }

        public void UpdateEmployeePassword(string idEmployee, string password)
        {
            throw new NotImplementedException();
        }

        /// <summary>Loads the employee with that number; an unknown number leaves IdEmployees "".</summary>
        public void LoadEmployeeData(int number)
        {
            DataTable employee = DataBase.Query("SELECT * FROM Employees WHERE number = @number", "@number", number);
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
            throw new NotImplementedException();
        }
    }
}
