using System;
using System.Data;
using AccessLogic.AccessCore;

namespace AccessLogic.AccessEntities
{
    public class AccessTimeZone
    {
        public int NumberTimeZones { get; set; }
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }

        /// <summary>
        /// Loads the number the terminals know the time zone by and the hours it covers; number 0 when
        /// there is no such time zone.
        /// </summary>
        public void LoadAccessTimeZone(string idTimeZones)
        {
            DataTable timeZone = DataBase.Query("SELECT numberTimeZones, startTime, endTime FROM TimeZones WHERE idTimeZones = @id", "@id", idTimeZones);
            NumberTimeZones = timeZone.Rows.Count == 0 ? 0 : Convert.ToInt32(timeZone.Rows[0]["numberTimeZones"]);
            if (timeZone.Rows.Count > 0)
            {
                StartTime = TimeSpan.Parse(timeZone.Rows[0]["startTime"].ToString());
                EndTime = TimeSpan.Parse(timeZone.Rows[0]["endTime"].ToString());
            }
        }
    }
}
