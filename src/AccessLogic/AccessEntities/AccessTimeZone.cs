using System;
using AccessLogic.AccessCore;

namespace AccessLogic.AccessEntities
{
    public class AccessTimeZone
    {
        public int NumberTimeZones { get; set; }

        /// <summary>Loads the number the terminals know the time zone by; 0 when there is no such time zone.</summary>
        public void LoadAccessTimeZone(string idTimeZones)
        {
            object number = DataBase.Scalar("SELECT numberTimeZones FROM TimeZones WHERE idTimeZones = @id", "@id", idTimeZones);
            NumberTimeZones = number == null ? 0 : Convert.ToInt32(number);
        }
    }
}
