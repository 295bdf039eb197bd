// Stand-in for the Box2DX physics library (a Box2D 2.0 port), written from the game's callers.
// This file covers Box2DX.Common: Vec2, XForm and Math.Random, plus the small vector helpers the
// rest of the stand-in uses internally.
using V = System.Numerics.Vector2;

namespace Box2DX.Common
{
    public struct Vec2
    {
        public float X, Y;

        public Vec2(float x, float y) { X = x; Y = y; }

        public static Vec2 Zero { get { return new Vec2(0.0f, 0.0f); } }

        public void Set(float x, float y) { X = x; Y = y; }

        public float Length() { return (float)System.Math.Sqrt(X * X + Y * Y); }

        internal V V { get { return new V(X, Y); } }
        internal static Vec2 From(V v) { return new Vec2(v.X, v.Y); }
    }

    /// <summary>A body's transform: the origin position and the rotation (kept as cosine and sine).</summary>
    public struct XForm
    {
        public Vec2 Position;
        internal float C, S;

        internal XForm(V position, float angle)
        {
            Position = Vec2.From(position);
            C = (float)System.Math.Cos(angle);
            S = (float)System.Math.Sin(angle);
        }

        internal V Rot(V v) { return new V(C * v.X - S * v.Y, S * v.X + C * v.Y); }
        internal V InvRot(V v) { return new V(C * v.X + S * v.Y, -S * v.X + C * v.Y); }
        internal V Apply(V v) { return Position.V + Rot(v); }
        internal V Inverse(V v) { return InvRot(v - Position.V); }
    }

    public static class Math
    {
        private static System.Random _Rng = new System.Random();

        /// <summary>A random number in [lo, hi].</summary>
        public static float Random(float lo, float hi)
        {
            return lo + (float)_Rng.NextDouble() * (hi - lo);
        }
    }

    internal static class VMath
    {
        internal static float Cross(V a, V b) { return a.X * b.Y - a.Y * b.X; }
        /// <summary>Cross of a scalar angular velocity with a vector: w x v.</summary>
        internal static V Cross(float w, V v) { return new V(-w * v.Y, w * v.X); }
        /// <summary>The vector turned a quarter clockwise: (v.y, -v.x).</summary>
        internal static V Right(V v) { return new V(v.Y, -v.X); }
    }
}
