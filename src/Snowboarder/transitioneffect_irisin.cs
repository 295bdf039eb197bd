/*
 * Opens a circular hole in the transition mask, centred on the mask. Pixels within the current
 * radius get red 0 and the rest red 255, while green, blue and alpha stay at 255. start resets the
 * radius to 0, and each update grows it by twice its final size per second. The iris therefore
 * reaches 0.75 of the mask width after half a second, and the following call returns true.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Snowboarder
{
    class TransitionEffect_IrisIn : TransitionEffect
    {
        private float _CurrentRadius;
        private float _RadiusGrow;
        private Vector2 _HalfSize;
        public void start()
        {
            _CurrentRadius = 0.0f;
            _RadiusGrow = Transitioner.MaskWidth * 0.75f * 2.0f;
            _HalfSize = new Vector2(Transitioner.MaskWidth / 2.0f, Transitioner.MaskHeight / 2.0f);
        }

        public bool update(float elapsed, float totalElapsed, Color[] maskData)
        {
            if (_CurrentRadius >= (Transitioner.MaskWidth * 0.75f)) { return true; }
            // The growth is clamped so the last frame draws exactly the full radius. With the mask
            // width of 80 the radius grows by 120 per second up to 60.
            _CurrentRadius = Math.Min(Transitioner.MaskWidth * 0.75f, _CurrentRadius + _RadiusGrow * elapsed);
            // Comparing squared distances avoids a square root for each pixel.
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
