using Microsoft.Xna.Framework.Graphics;

namespace Snowboarder
{
    public interface SnowScene
    {
        /// <summary>
        /// Values the scene provides for lighting and fog.
        /// </summary>
        Color AmbientColor { get; }

        float FogStart { get; }

        float FogEnd { get; }
    }
}
