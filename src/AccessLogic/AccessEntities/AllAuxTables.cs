using System;
using System.Data;
using AccessLogic.AccessCore;

namespace AccessLogic.AccessEntities
{
    public class AllAuxTables
    {
        public enum CommandType
        {
            Request,
            Ack
        }

        /// <summary>
        /// The rows of that type not yet closed, oldest first; start and end other than MinValue
        /// keep only the rows created between them.
        /// </summary>
        public DataTable GetCommands(CommandType type, DateTime start, DateTime end)
        {
            string sql = "SELECT * FROM CommandsDevices WHERE ack = @ack AND closedAt IS NULL";
            if (start == DateTime.MinValue && end == DateTime.MinValue)
            {
                return DataBase.Query(sql + " ORDER BY createdAt", "@ack", type == CommandType.Ack);
            }
            return DataBase.Query(sql + " AND createdAt BETWEEN @start AND @end ORDER BY createdAt",
                                  "@ack", type == CommandType.Ack, "@start", start, "@end", end);
        }

        /// <summary>Closes the row with its result.</summary>
        public void UpdateCommand(string idCommandsDevices, int success, string error, string msg)
        {
            DataBase.Execute("UPDATE CommandsDevices SET success = @success, error = @error, msg = @msg, closedAt = @now WHERE idCommandsDevices = @id",
                             "@success", success, "@error", error, "@msg", msg, "@now", DateTime.Now, "@id", idCommandsDevices);
        }
    }
}
