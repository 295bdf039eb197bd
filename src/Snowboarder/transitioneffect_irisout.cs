/*
 * Closes the transition mask's circular hole: the radius starts at 0.75 of the mask width and
 * shrinks by twice that per second, so it reaches 0 after half a second. Each update sets pixels
 * within the radius to red 0 and the rest to red 255. At radius 0 every pixel, the centre
 * included, is 255, because the test is distance greater than or equal to the radius.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Snowboarder
{
    class TransitionEffect_IrisOut : TransitionEffect
    {
        private float _CurrentRadius;
        private float _RadiusShrink;
        private Vector2 _HalfSize;
        public void start()
        {
            _CurrentRadius = Transitioner.MaskWidth * 0.75f;
            _RadiusShrink = _CurrentRadius * 2.0f;
            _HalfSize = new Vector2(Transitioner.MaskWidth / 2.0f, Transitioner.MaskHeight / 2.0f);
        }

        public bool update(float elapsed, float totalElapsed, Color[] maskData)
        {
            // Completion is reported on the call after the radius reaches 0, not on the call that
            // reaches it.
            if (_CurrentRadius <= 0.0f) { return true; }
            _CurrentRadius = Math.Max(0.0f, _CurrentRadius - _RadiusShrink * elapsed);
            float sqrR = _CurrentRadius * _CurrentRadius;
            for (int y = 0; y < Transitioner.MaskHeight; ++y)
            {
                for (int x = 0; x < Transitioner.MaskWidth; ++x)
                {
                    float dist = (new Vector2(x, y) - _HalfSize).LengthSquared();
                    maskData[y * Transitioner.MaskWidth + x] = new Color(dist >= sqrR ? 255 : 0, 255, 255, 255);
                }
            }
            return false;
        }
        public void done()
        {
        }
    }
}
