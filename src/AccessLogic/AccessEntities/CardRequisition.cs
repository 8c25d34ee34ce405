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

        /// <summary>A requisition of the card for the visitor until expireDate; its id, "-1" when none was written.</summary>
        public string AddVisitorRFIDcardRequisition(string cardNumber, DateTime date, string idVisitor, string idDevicesType, string cardData, int customID, DateTime expireDate)
        {
            string id = Guid.NewGuid().ToString();
            int written = DataBase.Execute("INSERT INTO VisitorCardRequisition (idVisitorCardRequisition, idVisitors, cardNumber, expireDate) VALUES (@id, @idVisitor, @card, @expire)",
                                           "@id", id, "@idVisitor", idVisitor, "@card", cardNumber, "@expire", expireDate);
            return written == 1 ? id : "-1";
        }

        /// <summary>Makes the requisition the visitor's current one.</summary>
        public void UpdateVisitorRfidCardRequisiton(string idVisitorCardRequisition, string idVisitor)
        {
            DataBase.Execute("UPDATE Visitors SET idVisitorCardRequisition = @req WHERE idVisitors = @id", "@req", idVisitorCardRequisition, "@id", idVisitor);
        }

        /// <summary>Puts the credit and debit on the requisition's card.</summary>
        public bool ChargeVisitorCard(double credit, double debit, string idVisitorCardRequisition)
        {
            return DataBase.Execute("UPDATE VisitorCardRequisition SET credit = @credit, debit = @debit WHERE idVisitorCardRequisition = @id",
                                    "@credit", credit, "@debit", debit, "@id", idVisitorCardRequisition) == 1;
        }

        /// <summary>The requisitions of every visitor whose card is not returned.</summary>
        public DataTable GetAllVisitorsUnreturnedCard()
        {
            return DataBase.Query("SELECT idVisitorCardRequisition, idVisitors, cardNumber FROM VisitorCardRequisition WHERE returned = @no", "@no", false);
        }
    }
}
