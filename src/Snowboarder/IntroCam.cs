/*
 * Camera with a set look direction and a perspective projection. Setting CameraPosition places it
 * at a fixed depth, and ViewMatrix, CameraView and CameraPosition3 read that stored position;
 * update does nothing, so the camera stays put until moved.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Elnevo.Scene;
using Elnevo.Graphics;

namespace Snowboarder
{
    class IntroCam : SceneCamera2D
    {
        private Vector3 _CamPos = Vector3.Zero;
        private float _CamDepth = 20.0f;
        private Vector3 _Look = new Vector3(0.0f,-1.0f,-5.0f);
        private float _CamFOVy = (float)Math.PI / 4.0f;

        public IntroCam(Vector3 look, float aspect)
        {
            _Aspect = aspect;
            _Look = look;
        }

        public override void update(float time)
        {
        }

        public override Vector2 CameraPosition
        {
            get
            {
                return new Vector2(_CamPos.X, _CamPos.Y);
            }
            set
            {
                // The Z of every set position is replaced by _CamDepth, 20 by default.
                _CamPos = new Vector3(value, _CamDepth);
            }
        }

        public override AABB2 CameraView
        {
            get
            {
                // A fixed window 120 wide, reaching 80 below and 30 above the position: at (0,0)
                // it spans (-60,-80) to (60,30). The setter ignores its value.
                return new AABB2(new Vector2(_CamPos.X, _CamPos.Y) - new Vector2(60.0f, 80.0f), new Vector2(_CamPos.X, _CamPos.Y) + new Vector2(60.0f, 30.0f));
            }
            set
            {
            }
        }

        public override Matrix ViewMatrix
        {
            get
            {
                return Matrix.CreateLookAt(_CamPos, _CamPos + _Look, Vector3.Up);
            }
        }

        public override Matrix ProjectionMatrix
        {
            get
            {
                // Vertical field of view is _CamFOVy, a quarter of pi by default, with near and
                // far planes at 0.01 and 1000.
                return Matrix.CreatePerspectiveFieldOfView(_CamFOVy, _Aspect, 0.01f, 1000.0f);
            }
        }

        public Vector3 Look
        {
            get
            {
                return _Look;
            }
            set
            {
                _Look = value;
            }
        }

        public override Vector3 CameraPosition3
        {
            get
            {
                return _CamPos;
            }
        }

        public float CamFOVy
        {
            get { return _CamFOVy; }
        }
    }
}
