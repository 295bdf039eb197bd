// Stand-in for the XNA 3.1 framework members that MonoGame (the XNA 4.0 API) lacks:
// GameTime.ElapsedRealTime, Color.TransparentWhite/TransparentBlack, the music visualizer's
// MediaPlayer.GetVisualizationData and VisualizationData, and the Xbox's Thread.SetProcessorAffinity.
using System;
using System.Collections.ObjectModel;
using System.Threading;

namespace Microsoft.Xna.Framework
{
    public static class Xna31FrameworkExtensions
    {
        extension(GameTime gameTime)
        {
            public TimeSpan ElapsedRealTime => gameTime.ElapsedGameTime;
        }

        extension(Color)
        {
            public static Color TransparentWhite => new Color(255, 255, 255, 0);
            public static Color TransparentBlack => new Color(0, 0, 0, 0);
        }

        /// <summary>Picks the Xbox hardware thread; the desktop leaves scheduling to the system.</summary>
        public static void SetProcessorAffinity(this Thread thread, params int[] hardwareThreads) { }
    }
}

namespace Microsoft.Xna.Framework.Media
{
    /// <summary>The spectrum of the playing music; MonoGame gives none, so all zero.</summary>
    public class VisualizationData
    {
        public ReadOnlyCollection<float> Frequencies { get; } = new ReadOnlyCollection<float>(new float[256]);
    }

    public static class Xna31MediaExtensions
    {
        extension(MediaPlayer)
        {
            public static void GetVisualizationData(VisualizationData data) { }
        }
    }
}
