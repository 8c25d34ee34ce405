using System;
using AccessLogic.AccessEntities;

namespace AccessTrackControlManager.AccessCore
{
    public class SoundManager
    {
        private readonly Sounds _sound;

        public SoundManager(Sounds sound)
        {
            _sound = sound;
        }

        public void PlaySound(string directory)
        {
            throw new NotImplementedException();
        }
    }
}
