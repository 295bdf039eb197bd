/*
 * Holds shared mutable settings as static fields: sound effect and music volume levels, a rumble
 * switch, and left and right rumble strengths with their decay factors.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Snowboarder
{
    public static class GameSettings
    {
        public static float SfxVol = 0.8f;
        public static float MusicVol = 0.8f;

        public static bool RumbleOn = true;
        public static float RumbleLeft = 0.0f;
        public static float RumbleRight = 0.0f;
        public static float RumbleLeftDecay = 0.8f;
        public static float RumbleRightDecay = 0.8f;
    }
}
