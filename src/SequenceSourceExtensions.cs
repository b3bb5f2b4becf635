/*
 * Extension methods on PlaySource that decide which sources belong to a show, which may play media
 * files, and what label each source shows in the UI.
 */
namespace ZenriVel.PlayerLib
{
    public static class SequenceSourceExtensions
    {
        public static bool IsFromShow(this PlaySource source)
        {
            return source is PlaySource.ShowBackground or
                PlaySource.ShowStartup or PlaySource.ShowAnimation or PlaySource.ShowMusical or
                PlaySource.ShowMusicalCleanup or PlaySource.ShowMusicalDelay or PlaySource.ShowInteractive or PlaySource.ShowShutdown;
        }

        /// <summary>
        /// ShowOverride and Unspecified allow media playback but are not show sources, while
        /// ShowBackground, ShowAnimation and ShowMusicalDelay are show sources that do not allow
        /// it.
        /// </summary>
        public static bool AllowsMediaFilePlayback(this PlaySource source)
        {
            return source is PlaySource.ShowOverride or
                   PlaySource.ShowStartup or PlaySource.ShowMusical or PlaySource.ShowMusicalCleanup or
                   PlaySource.ShowShutdown or PlaySource.ShowInteractive or PlaySource.Unspecified;
        }

        /// <summary>
        /// Show sources get fixed labels, for example ShowMusical shows as "Main", and any other
        /// value falls back to its enum name.
        /// </summary>
        public static string ToUIString(this PlaySource source) => source switch
        {
            PlaySource.ShowOverride => "Override Sequence",
            PlaySource.ShowBackground => "Background",
            PlaySource.ShowStartup => "Startup",
            PlaySource.ShowAnimation => "Animation",
            PlaySource.ShowMusical => "Main",
            PlaySource.ShowMusicalCleanup => "Cleanup Sequence",
            PlaySource.ShowMusicalDelay => "Musical Delay",
            PlaySource.ShowInteractive => "Interactive",
            PlaySource.ShowShutdown => "Shutdown",
            _ => source.ToString()
        };
    }
}
