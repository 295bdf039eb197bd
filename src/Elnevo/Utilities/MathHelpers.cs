/*
 * Static helpers used across the game: clamping scalars and XNA vectors to ranges, wrapping angles
 * into one turn, rotating 2D vectors, formatting race times and easing between two floats. No
 * method keeps any state, so they can be called in any order.
 */
#region Using Block...

using System;
using Microsoft.Xna.Framework;

#endregion

namespace Elnevo.Utilities
{
    public static class MathHelpers
    {
        #region Clipping Functions
        /// <summary>
        /// The lower bound is checked first. For min 0 and max 1, an input of -2 gives 0, 3 gives
        /// 1, and 0.4 passes through unchanged.
        /// </summary>
        public static float clipToLimits(float val, float min, float max)
        {
            return (val < min) ? min : (val > max ? max : val);
        }

        /// <summary>
        /// Each component is clamped separately against the matching components of min and max. The
        /// bounds are only read, never changed.
        /// </summary>
        public static void clipToLimits(ref Vector2 val, ref Vector2 min, ref Vector2 max)
        {
            val.X = clipToLimits(val.X, min.X, max.X);
            val.Y = clipToLimits(val.Y, min.Y, max.Y);
        }

        public static void clipToLimits(ref Vector2 val, Vector2 min, Vector2 max)
        {
            val.X = clipToLimits(val.X, min.X, max.X);
            val.Y = clipToLimits(val.Y, min.Y, max.Y);
        }

        public static void clipToLimits(ref Vector3 val, ref Vector3 min, ref Vector3 max)
        {
            val.X = clipToLimits(val.X, min.X, max.X);
            val.Y = clipToLimits(val.Y, min.Y, max.Y);
            val.Z = clipToLimits(val.Z, min.Z, max.Z);
        }
        #endregion

        #region Angle Normalization
        /// <summary>
        /// Wraps into [0, 2π) by whole turns, so -π/2 becomes 3π/2 and 5π becomes π. Each loop pass
        /// removes one turn, so far-off values take many passes.
        /// </summary>
        public static float normalizeAngle(float angle)
        {
            while (angle >= MathHelper.TwoPi)
                angle -= MathHelper.TwoPi;

            while (angle < 0)
                angle = MathHelper.TwoPi + angle;

            return angle;
        }

        /// <summary>
        /// Wraps into the half-turn range around zero, so 3π/2 becomes -π/2. An input of exactly π
        /// or -π comes back as π, because the lower loop pushes -π up by a full turn.
        /// </summary>
        public static float normalizeAngleAllowNegative(float angle)
        {
            while (angle >= MathHelper.Pi)
                angle -= MathHelper.TwoPi;

            while (angle <= -MathHelper.Pi)
                angle += MathHelper.TwoPi;

            return angle;
        }
        #endregion

        #region Vector Rotations
        /// <summary>
        /// Rotaes a 2D vector by a given angle
        /// </summary>
        public static Vector2 rotateVector( Vector2 vec, float angleRadians)
        {
            Vector2 res = new Vector2();
            float cosA = (float)Math.Cos(angleRadians);
            float sinA = (float)Math.Sin(angleRadians);

            // This is the counterclockwise rotation formula: (1, 0) turned by π/2 gives (0, 1).
            res.X = cosA * vec.X - sinA * vec.Y;
            res.Y = cosA * vec.Y + sinA * vec.X;

            return res;
        }

        /// <summary>
        /// Rotaes a 2D vector by a given angle
        /// </summary>
        public static void rotateVector(ref Vector2 vecIn, float angleRadians, ref Vector2 vecOut)
        {
            float cosA = (float)Math.Cos(angleRadians);
            float sinA = (float)Math.Sin(angleRadians);

            vecOut.X = cosA * vecIn.X - sinA * vecIn.Y;
            vecOut.Y = cosA * vecIn.Y + sinA * vecIn.X;
        }

        /// <summary>
        /// Rotaes a 2D vector by a given angle
        /// </summary>
        public static void rotateVector(ref Vector2 vecInOut, float angleRadians)
        {
            // X and Y are copied first so the new Y is computed from the original X, not from the
            // X just overwritten.
            float x = vecInOut.X;
            float y = vecInOut.Y;

            float cosA = (float)Math.Cos(angleRadians);
            float sinA = (float)Math.Sin(angleRadians);

            vecInOut.X = cosA * x - sinA * y;
            vecInOut.Y = cosA * y + sinA * x;
        }
        #endregion

        #region Misc. Functions

        public static string timeSpanToString(TimeSpan ts)
        {
            int minutes = ts.Minutes;

            // Hours are dropped, so 1:02:03.45 shows as 2:03.45. The milliseconds are cut to
            // hundredths, so 995 shows as .99 rather than rounding up to 1, and formatted as a
            // fraction with its leading zero removed.
            return minutes.ToString("0") + ":" + ts.Seconds.ToString("00") + ((float)(ts.Milliseconds / 10) / 100.0f).ToString(".00");
        }

        /// <summary>
        /// Both ends are inclusive, so 5 counts as inside [5, 10].
        /// </summary>
        public static bool isInLimits(int val, int min, int max)
        {
            return (val >= min) && (val <= max);
        }

        /// <summary>
        /// Blends a toward b with a cosine ease. d = 0 gives a, d = 1 gives b and d = 0.5 gives the
        /// midpoint, with change slowest near both ends.
        /// </summary>
        public static float slerp(float a, float b, float d)
        {
            return a + (b - a) * (0.5f + (float)Math.Cos(MathHelper.Pi + d * MathHelper.Pi) * 0.5f);
        }
        #endregion
    }
}
