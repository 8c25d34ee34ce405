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
            return DataBase.Query("SELECT faceIndex, template FROM Faces WHERE idEmployees = @id ORDER BY faceIndex", "@id", idEmployee);
        }

        /// <summary>
        /// One Faces per row holding a template: a stored template (bytes) as Base64, a terminal's
        /// (text) as it is.
        /// </summary>
        public ArrayList BuildFaceList(string idPerson, DataTable dtFaces, Devices.DeviceType devType)
        {
            ArrayList faces = new ArrayList();
            if (!dtFaces.Columns.Contains("template"))
                return faces;
            foreach (DataRow row in dtFaces.Rows)
            {
                byte[] bytes = row["template"] as byte[];
                string template = bytes != null ? Convert.ToBase64String(bytes) : row["template"].ToString();
                if (template != "")
                    faces.Add(new Faces { TemplateStr = template });
            }
            return faces;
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
