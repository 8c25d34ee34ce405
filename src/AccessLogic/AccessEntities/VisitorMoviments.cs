using System;
using AccessLogic.AccessCore;

namespace AccessLogic.AccessEntities
{
    public class VisitorMoviments
    {
        public string MovimentType { get; set; } = "";
        public string MovimentsDirectionType { get; set; } = "";
        public string InfoString { get; set; } = "";

        public bool IsDuplicatedMovementLog(int number, DateTime movimentDate)
        {
            throw new NotImplementedException();
        }
    }
}
