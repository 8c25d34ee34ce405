using System;
using AccessLogic.AccessCore;

namespace AccessLogic.AccessEntities
{
    public class Sounds
    {
        /// <summary>The sound file of the door loaded by LoadDoorSound.</summary>
        public string SoundFile { get; set; }

        public bool LoadDoorSound(int idDoor)
        {
            throw new NotImplementedException();
        }
    }
}
