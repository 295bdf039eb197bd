/*
 * Scene contract exposing an ambient colour plus fog start and end values.
 */
using Microsoft.Xna.Framework.Graphics;

namespace Snowboarder
{
    public interface SnowScene
    {
        Color AmbientColor { get; }

        float FogStart { get; }

        float FogEnd { get; }
    }
}
