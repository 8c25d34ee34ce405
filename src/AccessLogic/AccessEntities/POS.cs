using System;
using AccessLogic.AccessCore;

namespace AccessLogic.AccessEntities
{
    public class POS
    {
        /// <summary>Makes the POS users the employees, each with one active card number (the least as text; NULL without one).</summary>
        public void SyncUsers()
        {
            DataBase.Execute("DELETE FROM POSUsers");
            DataBase.Execute("INSERT INTO POSUsers (idEmployees, number, name, card) SELECT idEmployees, number, name, " +
                             "(SELECT MIN(c.number) FROM Cards c WHERE c.idEmployees = e.idEmployees AND c.active = @active) FROM Employees e",
                             "@active", true);
        }
    }
}
