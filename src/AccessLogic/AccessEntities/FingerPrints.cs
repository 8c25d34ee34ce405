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
            throw new NotImplementedException();
        }

        public DataTable GetVisitorFingerPrint(string idVisitor)
        {
            throw new NotImplementedException();
        }

        public ArrayList GetFilteredFingerPrintsList(DataTable dtFingerPrints, DeviceConnection.DevicesType deviceType, string idPerson)
        {
            throw new NotImplementedException();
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
