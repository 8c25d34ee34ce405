using System;
using System.Data;
using AccessLogic.AccessCore;

namespace AccessLogic.AccessEntities
{
    public class CardRequisition
    {
        /// <summary>The card read at the terminal ("" when none).</summary>
        public string CardNumber { get; set; } = "";

        public DataTable GetVisitorCardRequisition(string idVisitorCardRequisition)
        {
            return DataBase.Query("SELECT * FROM VisitorCardRequisition WHERE idVisitorCardRequisition = @id", "@id", idVisitorCardRequisition);
        }

        public string AddVisitorRFIDcardRequisition(string cardNumber, DateTime date, string idVisitor, string idDevicesType, string cardData, int customID, DateTime expireDate)
        {
            throw new NotImplementedException();
        }

        public void UpdateVisitorRfidCardRequisiton(string idVisitorCardRequisition, string idVisitor)
        {
            throw new NotImplementedException();
        }

        public bool ChargeVisitorCard(double credit, double debit, string idVisitorCardRequisition)
        {
            throw new NotImplementedException();
        }

        public DataTable GetAllVisitorsUnreturnedCard()
        {
            throw new NotImplementedException();
        }
    }
}
