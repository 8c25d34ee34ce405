using System;
using System.IO;
using System.Media;
using AccessLogic.AccessEntities;
using log4net;

namespace AccessTrackControlManager.AccessCore
{
    /// <summary>Plays a door's sound file from the sounds folder.</summary>
    public class SoundManager
    {
        private readonly Sounds _sound;

        public SoundManager(Sounds sound)
        {
            _sound = sound;
        }

        public void PlaySound(string directory)
        {
            Play(Path.Combine(directory, _sound.SoundFile));
        }

        /// <summary>
        /// A file that cannot be loaded is logged; the movement it belongs to goes on.
        /// </summary>
        public static void Play(string soundFile)
        {
            try
            {
                SoundPlayer player = new SoundPlayer(soundFile);
                player.Load();
                player.Play();
                LogManager.GetLogger("AccessTrack").Debug("Playing " + soundFile);
            }
            catch (Exception ex)
            {
                LogManager.GetLogger("AccessTrack").Error("Error playing " + soundFile, ex);
            }
        }
    }
}
