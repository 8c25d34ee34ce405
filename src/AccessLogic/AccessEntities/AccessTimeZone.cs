using System;
using AccessLogic.AccessCore;

namespace AccessLogic.AccessEntities
{
    public class AccessTimeZone
    {
        public int NumberTimeZones { get; set; }

        public void LoadAccessTimeZone(string idTimeZones)
        {
            throw new NotImplementedException();
        }
    }
}
