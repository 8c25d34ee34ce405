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
        /// <summary>The employee or visitor the face belongs to.</summary>
        public string IdPerson { get; set; }
        public int Index { get; set; }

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
                    faces.Add(new Faces { IdPerson = idPerson, Index = Convert.ToInt32(row["faceIndex"]), TemplateStr = template });
            }
            return faces;
        }

        /// <summary>Deletes the faces of the person (employee or visitor: a face row holds either id).</summary>
        public void DelAllEmployeeFace(string idPerson)
        {
            DataBase.Execute("DELETE FROM Faces WHERE idEmployees = @id", "@id", idPerson);
        }

        /// <summary>Stores the face of IdPerson; the terminal's text template is Base64 of the stored bytes.</summary>
        public void AddFaceToDB()
        {
            DataBase.Execute("INSERT INTO Faces (idFaces, idEmployees, faceIndex, template) VALUES (@id, @person, @index, @template)",
                             "@id", Guid.NewGuid().ToString(), "@person", IdPerson, "@index", Index, "@template", Convert.FromBase64String(TemplateStr));
        }
    }
}
