using System;
using AccessLogic.AccessCore;

namespace AccessLogic.AccessEntities
{
    public class Acounts
    {
        public double Credit { get; set; }
        public double Debit { get; set; }

        public void GetVisitorCurrentAcount(string idVisitor)
        {
            throw new NotImplementedException();
        }

        public bool CloseCurrentAcount(string idVisitor)
        {
            throw new NotImplementedException();
        }

        public void AddAcount(string idVisitor, double credit, double debit, string description, DateTime date)
        {
            throw new NotImplementedException();
        }
    }
}
