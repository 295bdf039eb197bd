using Microsoft.Xna.Framework.Graphics;

namespace Snowboarder
{
    public interface TransitionEffect
    {
        void start();
        /// <summary>
        /// Returns true once the transition has finished. maskData holds the mask pixels.
        /// </summary>
        bool update(float elapsed, float totalElapsed, Color[] maskData);
        void done();
    }
}
