/*
 * Converts between RGB colors and hue/saturation/value triples, with hue in degrees from 0 up to
 * 360 and saturation and value from 0 to 1 on the same scale as Color.ToVector3. getHSV reads a
 * color into H, S and V. fromHSV is written as an extension on the hue float and builds a color
 * back from the triple. adjustHSV chains the two to shift a color by HSV deltas, and the methods
 * share no state.
 */
using System;

using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Elnevo.Graphics
{
    public static class ColorExtensions
    {
        /// <summary>
        /// Hue is first wrapped into [0, 360) by whole turns, so -30 becomes 330 and 720 becomes 0.
        /// Black wins over grey: V at or below zero gives black whatever S is, and otherwise S at
        /// or below zero gives grey level V.
        /// </summary>
        public static Color fromHSV(this float H, float S, float V)
        {
            while (H < 0) { H += 360; };
            while (H >= 360) { H -= 360; };
            float R, G, B;
            if (V <= 0)
            { R = G = B = 0; }
            else if (S <= 0)
            {
                R = G = B = V;
            }
            else
            {
                // The hue is split into a 60-degree sector i and a fraction f within it, and pv,
                // qv and tv are the low, falling and rising channel levels. Example: H=90, S=1,
                // V=1 gives i=1, f=0.5, pv=0, qv=0.5 and tv=0.5, so case 1 yields R=0.5, G=1, B=0.
                float hf = H / 60.0f;
                int i = (int)Math.Floor(hf);
                float f = hf - i;
                float pv = V * (1 - S);
                float qv = V * (1 - S * f);
                float tv = V * (1 - S * (1 - f));
                switch (i)
                {
                    case 0: //red is the dominant color
                        R = V;
                        G = tv;
                        B = pv;
                        break;
                    case 1: // green is the dominant color
                        R = qv;
                        G = V;
                        B = pv;
                        break;
                    case 2:
                        R = pv;
                        G = V;
                        B = tv;
                        break;
                    case 3: // blue is the dominant color
                        R = pv;
                        G = qv;
                        B = V;
                        break;
                    case 4:
                        R = tv;
                        G = pv;
                        B = V;
                        break;
                    case 5: // red is the dominant color
                        R = V;
                        G = pv;
                        B = qv;
                        break;
                    case 6: // red again cause modulo 360 and all that
                        R = V;
                        G = tv;
                        B = pv;
                        break;
                    case -1:
                        R = V;
                        G = pv;
                        B = qv;
                        break;
                    default:
                        R = G = B = V; // just pixel value...
                        break;
                }
            }

            return new Color(R, G, B);
        }
        public static void getHSV(this Color col, out float H, out float S, out float V)
        {
            Vector3 c = col.ToVector3();
            H = 0;
            S = 0;
            V = 0;
            // M and m are the largest and smallest channel and C is their spread, and grey or
            // black input (C or M zero) gets H and S of zero. On ties the red test runs first, so
            // yellow (1, 1, 0) takes the red branch: H=(1-0)/1=1, which is 60 degrees.
            float M = Math.Max(c.X, Math.Max(c.Y, c.Z));
            float m = Math.Min(c.X, Math.Min(c.Y, c.Z));
            float C = M - m;

            if (M != 0 && C != 0)
            {
                S = C / M;
                if (c.X == M)
                {
                    // Example: (1, 0, 0.5) gives M=1 and C=1, so H=(0-0.5)/1=-0.5 sectors. That is
                    // -30 degrees after scaling, which the loop below turns into 330.
                    H = (c.Y - c.Z) / C;
                }
                else if (c.Y == M)
                {
                    H = 2 + (c.Z - c.X) / C;
                }
                else
                {
                    H = 4 + (c.X - c.Y) / C;
                }
            }
            else
            {
                S = 0;
                H = 0;
            }

            H = H * 60;
            while (H < 0) { H = H + 360; };

            V = M;
        }
        public static Color adjustHSV(this Color col, float deltaH, float deltaS, float deltaV)
        {
            float H, S, V;
            col.getHSV(out H, out S, out V);
            // S and V are not clamped here, and fromHSV maps values at or below zero to grey or
            // black. A hue of exactly 360 is left for fromHSV, which wraps it to 0.
            H += deltaH;
            S += deltaS;
            V += deltaV;
            while (H > 360) { H -= 360; };
            while (H < 0) { H += 360; };

            return fromHSV(H, S, V);
        }
    }
}
