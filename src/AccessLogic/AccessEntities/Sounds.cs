using System;
using AccessLogic.AccessCore;

namespace AccessLogic.AccessEntities
{
    public class Sounds
    {
        /// <summary>The sound file of the door loaded by LoadDoorSound.</summary>
        public string SoundFile { get; set; }

        /// <summary>True when the door has a sound file.</summary>
        public bool LoadDoorSound(int idDoor)
        {
            SoundFile = Convert.ToString(DataBase.Scalar("SELECT sound FROM Doors WHERE idDoors = @idDoor", "@idDoor", idDoor));
            return !string.IsNullOrEmpty(SoundFile);
        }
    }
}
