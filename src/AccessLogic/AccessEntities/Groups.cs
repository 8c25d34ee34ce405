using System;
using System.Collections;
using System.Data;
using AccessLogic.AccessCore;

namespace AccessLogic.AccessEntities
{
    public class Groups
    {
        public string IdGroups { get; set; }
        public ArrayList ListVisitorsGroups { get; set; } = new ArrayList();

        public DataTable GetAllGroupsFromOneVisitor(string idVisitor)
        {
            throw new NotImplementedException();
        }
    }
}
