using Microsoft.Xna.Framework.Graphics;

namespace Snowboarder
{
    public interface TransitionEffect
    {
        void start();
        /// <summary>
        /// Returns whether the transition is still running. maskData holds the mask pixels.
        /// </summary>
        bool update(float elapsed, float totalElapsed, Color[] maskData);
        void done();
    }
}
