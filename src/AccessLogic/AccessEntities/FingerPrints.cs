using System;
using System.Collections;
using System.Data;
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

        public static bool HasValidFingerPrints(DataTable dtFingers)
        {
            throw new NotImplementedException();
        }

        public ArrayList BuildFingerPrintsList(string idPerson, DataTable dtFingers, Devices.DeviceType devType)
        {
            throw new NotImplementedException();
        }

        public void DelAllEmployeeFingerPrint(string idEmployee, string idFingerPrintType)
        {
            throw new NotImplementedException();
        }

        public void DelVisitorFingerPrint(string idVisitor, string idFingerPrintType)
        {
            throw new NotImplementedException();
        }

        public void AddFingerPrintToDB()
        {
            throw new NotImplementedException();
        }

        public void AddVisitorFingerPrintToDB()
        {
            throw new NotImplementedException();
        }
    }
}
