/*
 * Widens a band of red-0 rows outward from the middle of the transition mask until it covers every
 * row. start sets the half-height to 0 and picks a rate that reaches half the mask height in dur
 * seconds. Each update advances the band and rewrites every pixel, and once the band has passed
 * half the height the next call returns true.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Snowboarder
{
    class TransitionEffect_ClampOpen : TransitionEffect
    {
        private float centerY;
        private float currentY;
        private float yGrow;
        private float dur = 0.25f;

        public TransitionEffect_ClampOpen()
        {

        }

        public TransitionEffect_ClampOpen(float duration)
        {
            dur = duration;
        }

        public void start()
        {
            centerY = Transitioner.MaskHeight / 2.0f;
            currentY = 0.0f;
            yGrow = (centerY) * (1.0f / dur);
        }

        public bool update(float elapsed, float totalElapsed, Color[] maskData)
        {
            if (currentY > centerY) { return true; }
            // Not clamped, so the last mask written can overshoot; any half-height above half the
            // mask height leaves every row at red 0.
            currentY += yGrow * elapsed;
            for (int y = 0; y < Transitioner.MaskHeight; ++y)
            {
                float dist = Math.Abs(y - centerY);
                for (int x = 0; x < Transitioner.MaskWidth; ++x)
                {
                    maskData[y * Transitioner.MaskWidth + x] = new Color( dist >= currentY ? 255 : 0, 255, 255, 255);
                }
            }
            return false;
        }
        public void done()
        {
        }
    }
}
