using System;
using System.Data;
using AccessLogic.AccessCore;
using AccessLogic.AccessDevices;

namespace AccessLogic.AccessEntities
{
    public class Visitors
    {
        public string IdVisitors { get; set; } = "";
        public string Name { get; set; } = "";
        public CardRequisition CardReq { get; set; } = new CardRequisition();
        public VisitorMoviments VisitorMovs { get; set; } = new VisitorMoviments();
        public Groups Groups { get; set; } = new Groups();

        public bool IsVisitor(int number)
        {
            return Convert.ToInt32(DataBase.Scalar("SELECT COUNT(*) FROM Visitors WHERE number = @number", "@number", number)) > 0;
        }

        /// <summary>The id of the visitor with that number, "-1" when there is none.</summary>
        public string GetIdVisitor(int number)
        {
            object id = DataBase.Scalar("SELECT idVisitors FROM Visitors WHERE number = @number", "@number", number);
            return id == null ? "-1" : id.ToString();
        }

        public bool LoadVisitorData(int number)
        {
            throw new NotImplementedException();
        }

        public DataTable GetVisitor(string idVisitors, bool onlyEnabled)
        {
            return DataBase.Query("SELECT * FROM Visitors WHERE idVisitors = @idVisitors", "@idVisitors", idVisitors);
        }

        public DataTable GetVisitorFromNumber(int number, bool onlyEnabled)
        {
            throw new NotImplementedException();
        }

        public DataTable GetVisitorByRfidCardNumber(string card, bool onlyEnabled)
        {
            throw new NotImplementedException();
        }

        /// <summary>The visitors associated under a master visitor.</summary>
        public DataTable GetVisitorsAssociationsUnder(string idVisitors)
        {
            return DataBase.Query("SELECT idVisitorsUnder FROM VisitorsAssociations WHERE idVisitors = @idVisitors", "@idVisitors", idVisitors);
        }

        public void LoadVisGroupsSchedules(DateTime date)
        {
            throw new NotImplementedException();
        }

        public string AddOrUpdateVisitor(int number, string name, string address, string phone, string idDocuments, string document,
                                         string email, string company, bool enable, bool hasAccess, string idUser, bool isVisitor,
                                         int sex, string idVisitorsType, string idCardProfile, int credit, DateTime startDate,
                                         string extra1, string extra2, string extra3, string extra4, string extra5, string extra6,
                                         string extra7, string extra8, string extra9, string extra10, DateTime createdAt, string extra11,
                                         string extra12, string extra13, string extra14, string extra15, string extra16, string extra17,
                                         string extra18, DateTime visitDate, DateTime entryDate, DateTime exitDate, string photo,
                                         bool allowMasterAssociation, bool isDeleted)
        {
            throw new NotImplementedException();
        }

        public void UpdateVisitor(string idVisitor, string password)
        {
            throw new NotImplementedException();
        }

        public string VisitorAlreadyHasCard(string idVisitor)
        {
            throw new NotImplementedException();
        }

        public void DeleteVisitorsPrintTickets()
        {
            DataBase.Execute("DELETE FROM VisitorsPrintTickets");
        }

        public bool IsTodayPrintedTicket(string ticketNumber)
        {
            return Convert.ToInt32(DataBase.Scalar("SELECT COUNT(*) FROM VisitorsPrintTickets WHERE ticketNumber = @ticket AND printDate >= @today",
                                                   "@ticket", ticketNumber, "@today", DateTime.Today)) > 0;
        }

        public bool HasVisitorAccess(int number, string idDevice, DateTime movimentDate, int verifyMethod, Doors accessDoor,
                                     bool allowAccessOnHolidays, bool accessDoneByDoor, bool cardBalanceControl, int toleranceEntry,
                                     int toleranceOut, bool mustCheckAccessSchedules, string cardNumber, bool isAntiPassback, int doorID)
        {
            throw new NotImplementedException();
        }
    }
}
