using System;
using System.Configuration;
using AccessLogic.AccessCore;
using AccessLogic.AccessDevices;
using AccessLogic.AccessEntities;
using log4net;

namespace AccessLogic
{
    /// <summary>
    /// What every part of the program shares: the logger, the Parameters row, the devices of the
    /// Devices table and the user the manager acts as (the setting userName).
    /// </summary>
    public class AccessTrack
    {
        public ILog AccessLogger { get; set; }
        public Parameters Param { get; set; }
        public Devices Devs { get; set; }
        public Users Users { get; set; }

        public AccessTrack()
        {
            AccessLogger = LogManager.GetLogger("AccessTrack");
            Param = new Parameters();
            Param.LoadParameters();
            Devs = new Devices();
            Devs.LoadDevices();
            Users = new Users();
            Users.LoadUser(ConfigurationManager.AppSettings["userName"]);
            AccessLogger.Info(string.Format("Database reached: {0} devices, acting as user {1}", Devs.AllDevices.Count, Users.IdUser));
        }

        public void addSystemAudit(string idSystemAuditType, string description, string idUser, string extra)
        {
            DataBase.Execute("INSERT INTO SystemAudit (idSystemAudit, idSystemAuditType, description, idUsers, extra, createdAt) " +
                             "VALUES (@id, @type, @description, @idUser, @extra, @now)",
                             "@id", Guid.NewGuid().ToString(), "@type", idSystemAuditType, "@description", description,
                             "@idUser", idUser, "@extra", extra, "@now", DateTime.Now);
        }

        /// <summary>
        /// The program's messages are written in Portuguese and there are no translation
        /// resources, so the key is the text.
        /// </summary>
        public string Rm_GetString(string key, string defaultValue)
        {
            return key;
        }
    }
}
