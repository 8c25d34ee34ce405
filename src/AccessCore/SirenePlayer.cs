namespace AccessTrackControlManager.AccessCore
{
    /// <summary>Plays the emergency siren of a parking exit.</summary>
    public class SirenePlayer
    {
        public void Play(string soundFile)
        {
            SoundManager.Play(soundFile);
        }
    }
}
