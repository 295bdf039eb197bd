/*
 * Contract for 2D cameras: subclasses keep a position and view size, advance them in update, and
 * build view and projection matrices from them. This base holds the enabled flag and aspect ratio
 * they share.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Elnevo.Scene
{
    public abstract class SceneCamera2D
    {
        protected bool _Enabled = true;

        /// <summary>
        /// Width divided by height. Subclasses derive view height from view width with it, e.g.
        /// width 32 gives height 18 at 16:9.
        /// </summary>
        protected float _Aspect = 16.0f / 9.0f;

        protected SceneCamera2D()
        { }

        public abstract void update(float time);
        
        public abstract Vector2 CameraPosition   { get; set; }

        public virtual Vector3 CameraPosition3
        {
            get
            {
                // By default this places the 2D position on the z = 0 plane, and the setter
                // discards Z.
                return new Vector3(CameraPosition, 0);
            }
            set
            {
                CameraPosition = new Vector2(value.X, value.Y);
            }
        }

        public bool Enabled
        {
            get
            {
                return _Enabled;
            }
            set
            {
                _Enabled = value;
            }
        }

        public abstract Graphics.AABB2 CameraView   { get; set; }

        public abstract Matrix ViewMatrix           { get; }

        public abstract Matrix ProjectionMatrix     { get; }

        public float AspectRatio
        {
            get
            {
                return _Aspect;
            }
            set
            {
                _Aspect = value;
            }
        }
    }
}
