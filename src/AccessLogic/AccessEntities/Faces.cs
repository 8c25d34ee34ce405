using System;
using System.Collections;
using System.Data;
using AccessLogic.AccessCore;
using AccessLogic.AccessDevices;

namespace AccessLogic.AccessEntities
{
    public class Faces
    {
        public string TemplateStr { get; set; }

        public DataTable GetEmployeeFace(string idEmployee)
        {
            throw new NotImplementedException();
        }

        public ArrayList BuildFaceList(string idPerson, DataTable dtFaces, Devices.DeviceType devType)
        {
            throw new NotImplementedException();
        }

        public void DelAllEmployeeFace(string idPerson)
        {
            throw new NotImplementedException();
        }

        public void AddFaceToDB()
        {
            throw new NotImplementedException();
        }
    }
}
