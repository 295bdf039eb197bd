using Microsoft.Xna.Framework;

namespace Elnevo.Physics
{
    /// <summary>
    /// Contains functions that help in converting between box2d and
    /// the XNA framework where needed
    /// </summary>
    static class Box2DHelpers
    {
        /// <summary>
        /// Copies the components into a new XNA vector; the input is not changed.
        /// </summary>
        public static Vector2 Vec2ToVector2(Box2DX.Common.Vec2 vec_in)
        {
            return new Vector2(vec_in.X, vec_in.Y);
        }

        /// <summary>
        /// Copies the components into a new physics-engine vector; the input is not changed.
        /// </summary>
        public static Box2DX.Common.Vec2 Vector2ToVec2(Vector2 vec_in)
        {
            return new Box2DX.Common.Vec2(vec_in.X, vec_in.Y);
        }
    }
}
