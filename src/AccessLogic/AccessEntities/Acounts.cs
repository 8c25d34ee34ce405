/*
 * Reads, closes and adds rows of a visitor's accounts in the Acounts table, where the closed
 * column marks an account that is no longer current.
 */
using System;
using System.Data;
using AccessLogic.AccessCore;

namespace AccessLogic.AccessEntities
{
    public class Acounts
    {
        public double Credit { get; set; }
        public double Debit { get; set; }

        /// <summary>Loads Credit and Debit of the visitor's open account (0 when it has none).</summary>
        public void GetVisitorCurrentAcount(string idVisitor)
        {
            // With more than one open account the first row returned is used.
            DataTable acount = DataBase.Query("SELECT credit, debit FROM Acounts WHERE idVisitors = @id AND closed = @no", "@id", idVisitor, "@no", false);
            // Both stay 0 when the visitor has no open account, the same as an open account with
            // no money on it.
            Credit = acount.Rows.Count == 0 ? 0 : Convert.ToDouble(acount.Rows[0]["credit"]);
            Debit = acount.Rows.Count == 0 ? 0 : Convert.ToDouble(acount.Rows[0]["debit"]);
        }

        /// <summary>Closes the visitor's open account; false when it had none.</summary>
        public bool CloseCurrentAcount(string idVisitor)
        {
            // Every open account of the visitor is closed; true when at least one row changed.
            return DataBase.Execute("UPDATE Acounts SET closed = @yes WHERE idVisitors = @id AND closed = @no", "@yes", true, "@id", idVisitor, "@no", false) > 0;
        }

        public void AddAcount(string idVisitor, double credit, double debit, string description, DateTime date)
        {
            DataBase.Execute("INSERT INTO Acounts (idAcounts, idVisitors, credit, debit, description, createdAt) VALUES (@id, @idVisitor, @credit, @debit, @description, @date)",
                             "@id", Guid.NewGuid().ToString(), "@idVisitor", idVisitor, "@credit", credit, "@debit", debit, "@description", description, "@date", date);
        }
    }
}
