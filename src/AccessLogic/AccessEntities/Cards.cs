/*
 * Reads and adds employee RFID cards in the Cards table and marks a visitor's card requisition
 * returned.
 */
using System;
using System.Collections;
using System.Data;
using AccessLogic.AccessCore;

namespace AccessLogic.AccessEntities
{
    public class Cards
    {
        public DataTable GetEmployeeRFID_Card(string idEmployee)
        {
            return DataBase.Query("SELECT * FROM Cards WHERE idEmployees = @id ORDER BY idCards", "@id", idEmployee);
        }

        /// <summary>Adds the card to the employee with that number.</summary>
        public void AddRFID_Card(int employeeNumber, string cardNumber, bool active, string idDevicesType, string cardData, int cardType, int customID, string numberIntegration)
        {
            // The row is built by INSERT ... SELECT from Employees, so a number with no employee
            // inserts nothing and raises no error; of the arguments only the card number, active
            // flag, customID and numberIntegration are stored.
            DataBase.Execute("INSERT INTO Cards (idCards, idEmployees, number, active, customID, numberIntegration) " +
                             "SELECT @id, idEmployees, @card, @active, @customID, @integration FROM Employees WHERE number = @number",
                             "@id", Guid.NewGuid().ToString(), "@card", cardNumber, "@active", active, "@customID", customID,
                             "@integration", numberIntegration, "@number", employeeNumber);
        }

        /// <summary>Marks the visitor's card requisition as returned.</summary>
        public void ReturnCard(ArrayList cards, string cardNumber, string idVisitor, string idVisitorCardRequisition)
        {
            // Both ids must match, so a requisition that belongs to another visitor is left as it
            // is.
            DataBase.Execute("UPDATE VisitorCardRequisition SET returned = @yes WHERE idVisitorCardRequisition = @id AND idVisitors = @idVisitor",
                             "@yes", true, "@id", idVisitorCardRequisition, "@idVisitor", idVisitor);
        }
    }
}
