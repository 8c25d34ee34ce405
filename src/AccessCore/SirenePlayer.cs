using System;

namespace AccessTrackControlManager.AccessCore
{
    public class SirenePlayer
    {
        public void Play(string soundFile)
        {
            throw new NotImplementedException();
        }
    }
}
