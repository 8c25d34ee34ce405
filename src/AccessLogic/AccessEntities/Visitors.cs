/*
 * Answers visitor questions for access terminals and writes visitor records. HasVisitorAccess is
 * the main path: it loads the visitor by number into IdVisitors, Name and Enable, then checks the
 * card requisition, holidays, schedules (the visitor's own or its groups'), credit and
 * anti-passback in turn, and stores the outcome as a movement through VisitorMovs. The private
 * checks and LoadVisGroupsSchedules all read IdVisitors, so a visitor must be loaded before they
 * run. The remaining members are single queries or writes on Visitors, VisitorCardRequisition,
 * VisitorsAssociations and VisitorsPrintTickets.
 */
using System;
using System.Collections;
using System.Data;
using AccessLogic.AccessCore;
using AccessLogic.AccessDevices;

namespace AccessLogic.AccessEntities
{
    public class Visitors
    {
        /// <summary>
        /// Starts as "" and is set by LoadVisitorData or a successful AddOrUpdateVisitor; the
        /// schedule, card and balance queries read it.
        /// </summary>
        public string IdVisitors { get; set; } = "";
        public string Name { get; set; } = "";
        public bool Enable { get; set; }
        public CardRequisition CardReq { get; set; } = new CardRequisition();
        /// <summary>
        /// Replaced by a new object on every HasVisitorAccess call, so it holds the last attempt's
        /// movement.
        /// </summary>
        public VisitorMoviments VisitorMovs { get; set; } = new VisitorMoviments();
        public Groups Groups { get; set; } = new Groups();

        /// <summary>
        /// A number of a stored visitor, or one the terminals give visitors: from the Parameters row's
        /// visitorsFirstNumber on (0: none), so a visitor new to the database is known as one.
        /// </summary>
        public bool IsVisitor(int number)
        {
            // The count runs over Parameters rows, so a Parameters row must exist for either test
            // to give true. E.g. visitorsFirstNumber 5000: number 5003 counts as a visitor with no
            // Visitors row, while 12 needs a stored visitor numbered 12.
            return Convert.ToInt32(DataBase.Scalar("SELECT COUNT(*) FROM Parameters WHERE (visitorsFirstNumber > 0 AND visitorsFirstNumber <= @number) " +
                                                   "OR EXISTS (SELECT * FROM Visitors WHERE number = @number)", "@number", number)) > 0;
        }

        /// <summary>The id of the visitor with that number, "-1" when there is none.</summary>
        public string GetIdVisitor(int number)
        {
            // A null result becomes the sentinel "-1", which AddOrUpdateVisitor reads as "insert a
            // new visitor".
            object id = DataBase.Scalar("SELECT idVisitors FROM Visitors WHERE number = @number", "@number", number);
            return id == null ? "-1" : id.ToString();
        }

        /// <summary>Loads IdVisitors, Name and Enable of the visitor with that number; false when there is none.</summary>
        public bool LoadVisitorData(int number)
        {
            // onlyEnabled is false so a disabled visitor still loads; HasVisitorAccess then denies
            // it through Enable rather than as nonexistent.
            DataTable visitor = GetVisitorFromNumber(number, false);
            if (visitor.Rows.Count == 0)
                return false;
            IdVisitors = visitor.Rows[0]["idVisitors"].ToString();
            Name = visitor.Rows[0]["name"].ToString();
            // On a false return these three properties keep whatever they held before.
            Enable = Convert.ToBoolean(visitor.Rows[0]["enable"]);
            return true;
        }

        public DataTable GetVisitor(string idVisitors, bool onlyEnabled)
        {
            return DataBase.Query("SELECT * FROM Visitors WHERE idVisitors = @idVisitors", "@idVisitors", idVisitors);
        }

        public DataTable GetVisitorFromNumber(int number, bool onlyEnabled)
        {
            // The condition text comes from Employees.Enabled(onlyEnabled); @enable is bound to
            // true whether or not that text uses it.
            return DataBase.Query("SELECT * FROM Visitors WHERE number = @number" + Employees.Enabled(onlyEnabled), "@number", number, "@enable", true);
        }

        public DataTable GetVisitorByRfidCardNumber(string card, bool onlyEnabled)
        {
            // Matches the visitor through the requisition id stored on the visitor row, so the
            // card must belong to that linked requisition.
            return DataBase.Query("SELECT * FROM Visitors WHERE idVisitorCardRequisition IN " +
                                  "(SELECT idVisitorCardRequisition FROM VisitorCardRequisition WHERE cardNumber = @card)" +
                                  Employees.Enabled(onlyEnabled), "@card", card, "@enable", true);
        }

        /// <summary>The visitors associated under a master visitor.</summary>
        public DataTable GetVisitorsAssociationsUnder(string idVisitors)
        {
            return DataBase.Query("SELECT idVisitorsUnder FROM VisitorsAssociations WHERE idVisitors = @idVisitors", "@idVisitors", idVisitors);
        }

        /// <summary>
        /// Fills Groups.ListVisitorsGroups with the groups of the loaded visitor (IdVisitors) that
        /// have a schedule covering the date.
        /// </summary>
        public void LoadVisGroupsSchedules(DateTime date)
        {
            // A fresh list on each call, so groups from an earlier visitor or date do not linger.
            Groups.ListVisitorsGroups = new ArrayList();
            // Keeps only groups with a schedule covering the date on any device: @date tests the
            // start with its time, @day lets an end date count for its whole day. E.g. a schedule
            // starting today at 09:00 is excluded for a date today at 08:00.
            DataTable groups = DataBase.Query("SELECT idGroups FROM VisitorsGroups g WHERE idVisitors = @id AND EXISTS (SELECT * FROM Schedules s " +
                                              "WHERE s.idGroups = g.idGroups AND s.startDate <= @date AND s.endDate >= @day) ORDER BY idGroups",
                                              "@id", IdVisitors, "@date", date, "@day", date.Date);
            foreach (DataRow row in groups.Rows)
                Groups.ListVisitorsGroups.Add(new Groups { IdGroups = row["idGroups"].ToString() });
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
            // Only number, name and enable have a column. The visitor with that number is updated,
            // else a new one is added; its id is left in IdVisitors. "-1" when no row was written.
            string id = GetIdVisitor(number);
            bool isNew = id == "-1";
            if (isNew)
                id = Guid.NewGuid().ToString();
            string sql = isNew ? "INSERT INTO Visitors (idVisitors, number, name, enable) VALUES (@id, @number, @name, @enable)"
                               : "UPDATE Visitors SET name = @name, enable = @enable WHERE idVisitors = @id AND number = @number";
            // Success means exactly one row changed; the update also requires the number to match,
            // so 0 rows returns "-1" and leaves IdVisitors untouched.
            if (DataBase.Execute(sql, "@id", id, "@number", number, "@name", name, "@enable", enable) != 1)
                return "-1";
            // Set only after the row was written, so a failed call leaves the previously loaded
            // visitor in place.
            IdVisitors = id;
            return id;
        }

        public void UpdateVisitor(string idVisitor, string password)
        {
            DataBase.Execute("UPDATE Visitors SET password = @password WHERE idVisitors = @id", "@password", password, "@id", idVisitor);
        }

        /// <summary>The card of the visitor's current requisition, "" when it has none.</summary>
        public string VisitorAlreadyHasCard(string idVisitor)
        {
            // Follows the requisition id held on the visitor row, so only the requisition the
            // visitor currently points to counts.
            object card = DataBase.Scalar("SELECT r.cardNumber FROM Visitors v JOIN VisitorCardRequisition r ON r.idVisitorCardRequisition = v.idVisitorCardRequisition " +
                                          "WHERE v.idVisitors = @id", "@id", idVisitor);
            return card == null ? "" : card.ToString();
        }

        public void DeleteVisitorsPrintTickets()
        {
            DataBase.Execute("DELETE FROM VisitorsPrintTickets");
        }

        public bool IsTodayPrintedTicket(string ticketNumber)
        {
            // Comparing printDate with today's midnight counts a ticket printed at any time today
            // or later.
            return Convert.ToInt32(DataBase.Scalar("SELECT COUNT(*) FROM VisitorsPrintTickets WHERE ticketNumber = @ticket AND printDate >= @today",
                                                   "@ticket", ticketNumber, "@today", DateTime.Today)) > 0;
        }

        public bool HasVisitorAccess(int number, string idDevice, DateTime movimentDate, int verifyMethod, Doors accessDoor,
                                     bool allowAccessOnHolidays, bool accessDoneByDoor, bool cardBalanceControl, int toleranceEntry,
                                     int toleranceOut, bool mustCheckAccessSchedules, string cardNumber, bool isAntiPassback, int doorID)
        {
            // An empty reason means granted. Each check runs only while every earlier one has
            // passed, so the first failure names the denial; a visitor that did not load never
            // reaches the Enable test, which would read values left from before.
            string reason = "";
            if (!LoadVisitorData(number))
                reason = "Visitante inexistente";
            else if (!Enable)
                reason = "Visitante sem acesso";
            else if (!HasValidCardRequisition(movimentDate))
                reason = "Cartão devolvido ou expirado";
            else if (!allowAccessOnHolidays && Schedules.IsHoliday(movimentDate))
                reason = "Feriado";
            else if (mustCheckAccessSchedules && !Schedules.CoversTime(GetTimeZones(idDevice, movimentDate), movimentDate, accessDoor, toleranceEntry, toleranceOut))
                reason = "Fora do horário";
            else if (cardBalanceControl && !HasBalance())
                reason = "Sem saldo";
            else if (isAntiPassback && Moviments.GetLastGrantedDirection(null, IdVisitors) == Moviments.GetDoorDirection(accessDoor))
                reason = "Anti-passback";

            // A movement is written for granted and denied attempts alike; the direction comes
            // from the door, and InfoString holds the denial text or "" when granted.
            VisitorMovs = new VisitorMoviments
            {
                IdVisitor = IdVisitors,
                Number = number,
                MovimentDate = movimentDate,
                MovimentType = reason == "" ? Parameters.oidMovimentsTypeAccessGranted : Parameters.oidMovimentsTypeAccessDenied,
                MovimentsDirectionType = Moviments.GetDoorDirection(accessDoor),
                InfoString = reason,
                IdDevice = idDevice,
                IdDoor = accessDoor.IdDoor
            };
            VisitorMovs.AddMoveDB();
            // The return agrees with the stored MovimentType, both decided by whether reason is
            // empty.
            return reason == "";
        }

        /// <summary>The visitor has a card requisition neither returned nor expired at the date.</summary>
        private bool HasValidCardRequisition(DateTime date)
        {
            // Needs a requisition not returned whose expireDate is at or after the movement date;
            // one expiring at that very instant still counts.
            return Convert.ToInt32(DataBase.Scalar("SELECT COUNT(*) FROM VisitorCardRequisition WHERE idVisitors = @id AND returned = @returned AND expireDate >= @date",
                                                   "@id", IdVisitors, "@returned", false, "@date", date)) > 0;
        }

        /// <summary>The visitor's own schedules on the device at that date, else those of the visitor's groups.</summary>
        private DataTable GetTimeZones(string idDevice, DateTime date)
        {
            Schedules schedules = new Schedules();
            // The visitor's own schedules on this device and date come first.
            DataTable timeZones = schedules.GetTimeZonesVisitorsSchedulesDate(IdVisitors, idDevice, date);
            // Group schedules are consulted only when the visitor has none of their own here;
            // LoadVisGroupsSchedules picks groups with a schedule on any device, and the per-group
            // query then narrows to this device.
            if (timeZones.Rows.Count == 0)
            {
                LoadVisGroupsSchedules(date);
                foreach (Groups group in Groups.ListVisitorsGroups)
                    timeZones.Merge(schedules.GetTimeZonesGroupsSchedulesDate(group.IdGroups, idDevice, date));
            }
            return timeZones;
        }

        /// <summary>The visitor's current account has credit left.</summary>
        private bool HasBalance()
        {
            Acounts account = new Acounts();
            account.GetVisitorCurrentAcount(IdVisitors);
            // The balance must be strictly positive: credit 10 and debit 10 gives 0 and denies,
            // credit 10 and debit 9 gives 1 and passes.
            return account.Credit - account.Debit > 0;
        }
    }
}
