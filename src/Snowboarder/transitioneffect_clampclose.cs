/*
 * Animates a transition mask by shrinking a band of rows centred on the middle until it vanishes.
 * start must run first: it sets the band's half-height to half the mask height and picks a rate
 * that brings it to 0 in dur seconds. Each update writes red 0 to rows inside the band and red 255
 * to rows outside, rewriting the whole mask while green, blue and alpha stay at 255.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Snowboarder
{
    class TransitionEffect_ClampClose : TransitionEffect
    {
        private float centerY;
        private float currentY;
        private float yGrow;
        private float dur = 0.25f;

        public TransitionEffect_ClampClose()
        {
        }

        public TransitionEffect_ClampClose(float duration)
        {
            dur = duration;
        }

        public void start()
        {
            centerY = Transitioner.MaskHeight / 2.0f;
            currentY = Transitioner.MaskHeight / 2.0f;
            yGrow = (currentY) * (1.0f / dur);
        }

        public bool update(float elapsed, float totalElapsed, Color[] maskData)
        {
            // The update that reaches 0 still writes an all-255 mask and returns false, so
            // completion is reported on the next call.
            if (currentY <= 0.0f) { return true; }
            currentY = Math.Max(0.0f, currentY - yGrow * elapsed);
            for (int y = 0; y < Transitioner.MaskHeight; ++y)
            {
                float dist = Math.Abs(y - centerY);
                for (int x = 0; x < Transitioner.MaskWidth; ++x)
                {
                    maskData[y * Transitioner.MaskWidth + x] = new Color(dist >= currentY ? 255 : 0, 255, 255, 255);
                }
            }
            return false;
        }
        public void done()
        {
        }
    }
}
