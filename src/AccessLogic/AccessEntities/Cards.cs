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

        public void AddRFID_Card(int employeeNumber, string cardNumber, bool active, string idDevicesType, string cardData, int cardType, int customID, string numberIntegration)
        {
            throw new NotImplementedException();
        }

        public void ReturnCard(ArrayList cards, string cardNumber, string idVisitor, string idVisitorCardRequisition)
        {
            throw new NotImplementedException();
        }
    }
}
