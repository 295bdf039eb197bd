/*
 * Draws and measures text that contains '\n' characters by splitting it on '\n' and handling each
 * line on its own. Drawing steps the position one font line further per line. Measuring takes the
 * widest line and adds up the line heights, and does not apply any scale.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Elnevo.Utilities;

namespace Elnevo.Localization
{
    /// <summary>
    /// draws strings with multiple lines, like those contained in scrolls
    /// also measures strings with multiple lines
    /// </summary>
    static class TextHelper
    {
        private static char[] splits = new char[] { '\n' };

        public static void multiLineText(SpriteBatch sb, SpriteFont sf, string text, Vector2 pos, Color col, float rot, Vector2 origin, Vector2 scale, SpriteEffects effects, float depth)
        {
            string[] newlineSplits = text.Split(splits);
            foreach (string str in newlineSplits)
            {
                sb.DrawString(sf, str, pos, col, rot, origin, scale, effects, depth);
                // Moves down one scaled line height (LineSpacing times scale.Y). The offset goes
                // through MathHelpers.rotateVector together with rot before it is added to pos.
                pos += MathHelpers.rotateVector(new Vector2(0.0f, sf.LineSpacing * scale.Y), rot);
            }
        }
        public static Vector2 measureMultiLine(SpriteFont sf, string text)
        {
            string[] newlineSplits = text.Split(splits);
            Vector2 ret = Vector2.Zero;
            foreach (string str in newlineSplits)
            {
                Vector2 siz = sf.MeasureString(str);
                ret.X = Math.Max(ret.X, siz.X);
                // Text with no newline, or empty text, still gives one entry from Split, so the
                // result is that single line's size.
                ret.Y = ret.Y + siz.Y;
            }
            return ret;
        }
    }
}
