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

        public DataTable GetCommands(CommandType type, DateTime start, DateTime end)
        {
            throw new NotImplementedException();
        }

        public void UpdateCommand(string idCommandsDevices, int success, string error, string msg)
        {
            throw new NotImplementedException();
        }
    }
}
