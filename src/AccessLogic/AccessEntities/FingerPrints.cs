using System;
using System.Collections;
using System.Data;
using System.Linq;
using AccessLogic.AccessCore;
using AccessLogic.AccessDevices;
using DeviceConnections;

namespace AccessLogic.AccessEntities
{
    public class FingerPrints
    {
        public enum FPrintType
        {
            ZK,
            Anviz,
            Suprema
        }

        public int Index { get; set; }
        public string Password { get; set; }
        public string TemplateStr { get; set; }
        public byte[] TemplateBytes { get; set; }
        /// <summary>The employee or visitor the template belongs to.</summary>
        public string IdPerson { get; set; }
        /// <summary>The template make (Parameters.oidFingerPrintType…).</summary>
        public string IdFingerPrintType { get; set; }

        public DataTable GetEmployeeFingerPrint(string idEmployee)
        {
            return DataBase.Query("SELECT fingerIndex, template FROM FingerPrints WHERE idEmployees = @id ORDER BY fingerIndex", "@id", idEmployee);
        }

        public DataTable GetVisitorFingerPrint(string idVisitor)
        {
            return DataBase.Query("SELECT fingerIndex, template FROM FingerPrints WHERE idVisitors = @id ORDER BY fingerIndex", "@id", idVisitor);
        }

        /// <summary>
        /// The templates of the table (GetEmployeeFingerPrint / GetVisitorFingerPrint) that hold
        /// data, in finger order: TemplateBytes as stored, TemplateStr its Base64 form. Every
        /// terminal family takes the stored template, so the device type picks nothing here; the
        /// templates carry no password of their own ("0").
        /// </summary>
        public ArrayList GetFilteredFingerPrintsList(DataTable dtFingerPrints, DeviceConnection.DevicesType deviceType, string idPerson)
        {
            ArrayList fingerPrints = new ArrayList();
            if (!dtFingerPrints.Columns.Contains("template"))
                return fingerPrints;
            foreach (DataRow row in dtFingerPrints.Rows)
            {
                byte[] template = row["template"] as byte[];
                if (template != null && template.Length > 0)
                    fingerPrints.Add(new FingerPrints { Index = Convert.ToInt32(row["fingerIndex"]), Password = "0", TemplateBytes = template,
                                                        TemplateStr = Convert.ToBase64String(template) });
            }
            return fingerPrints;
        }

        /// <summary>True when a row of the terminal's fingers table holds a template.</summary>
        public static bool HasValidFingerPrints(DataTable dtFingers)
        {
            return dtFingers != null && dtFingers.Columns.Contains("template") && dtFingers.Rows.Cast<DataRow>().Any(r => r["template"].ToString() != "");
        }

        /// <summary>
        /// One FingerPrints per template of the terminal's fingers table (text as Base64, or bytes),
        /// of the person and of the make the device type reads.
        /// </summary>
        public ArrayList BuildFingerPrintsList(string idPerson, DataTable dtFingers, Devices.DeviceType devType)
        {
            ArrayList fingerPrints = new ArrayList();
            FPrintType make = Devices.GetFingerPrintType(devType);
            string idFingerPrintType = make == FPrintType.Anviz ? Parameters.oidFingerPrintTypeAnviz
                                     : make == FPrintType.Suprema ? Parameters.oidFingerPrintTypeSuprema : Parameters.oidFingerPrintTypeZK;
            foreach (DataRow row in dtFingers.Rows)
            {
                byte[] template = row["template"] as byte[] ?? Convert.FromBase64String(row["template"].ToString());
                if (template.Length > 0)
                    fingerPrints.Add(new FingerPrints { IdPerson = idPerson, IdFingerPrintType = idFingerPrintType, Index = Convert.ToInt32(row["fingerIndex"]),
                                                        Password = "0", TemplateBytes = template, TemplateStr = Convert.ToBase64String(template) });
            }
            return fingerPrints;
        }

        public void DelAllEmployeeFingerPrint(string idEmployee, string idFingerPrintType)
        {
            DataBase.Execute("DELETE FROM FingerPrints WHERE idEmployees = @id AND idFingerPrintType = @type", "@id", idEmployee, "@type", idFingerPrintType);
        }

        public void DelVisitorFingerPrint(string idVisitor, string idFingerPrintType)
        {
            DataBase.Execute("DELETE FROM FingerPrints WHERE idVisitors = @id AND idFingerPrintType = @type", "@id", idVisitor, "@type", idFingerPrintType);
        }

        public void AddFingerPrintToDB()
        {
            Add("idEmployees");
        }

        public void AddVisitorFingerPrintToDB()
        {
            Add("idVisitors");
        }

        private void Add(string personColumn)
        {
            DataBase.Execute("INSERT INTO FingerPrints (idFingerPrints, " + personColumn + ", fingerIndex, template, idFingerPrintType) VALUES (@id, @person, @index, @template, @type)",
                             "@id", Guid.NewGuid().ToString(), "@person", IdPerson, "@index", Index, "@template", TemplateBytes, "@type", IdFingerPrintType);
        }
    }
}
