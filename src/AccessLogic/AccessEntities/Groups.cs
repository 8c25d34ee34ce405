/*
 * Holds a group id, and reads from VisitorsGroups the ids of the groups one visitor belongs to, in
 * id order.
 */
using System;
using System.Collections;
using System.Data;
using AccessLogic.AccessCore;

namespace AccessLogic.AccessEntities
{
    public class Groups
    {
        public string IdGroups { get; set; }
        /// <summary>
        /// Starts empty; Visitors.LoadVisGroupsSchedules replaces it with the groups it finds.
        /// </summary>
        public ArrayList ListVisitorsGroups { get; set; } = new ArrayList();

        public DataTable GetAllGroupsFromOneVisitor(string idVisitor)
        {
            return DataBase.Query("SELECT idGroups FROM VisitorsGroups WHERE idVisitors = @id ORDER BY idGroups", "@id", idVisitor);
        }
    }
}
