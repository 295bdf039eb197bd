/*
 * Describes a screen position as a fraction of the screen size (Unit) plus a fixed pixel offset
 * (Pixels), and turns it into pixel positions and rectangles using a screen size that every
 * instance shares through static fields. ScreenResolution must be set before any conversion, since
 * the size starts at zero. DesignResolution should be set after it, because the conversion factor
 * is computed from whatever size is current at that moment. The safe-area variants clamp results
 * into a centred fraction of the screen, and the arithmetic operators combine two coords component
 * by component on both parts.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Input;

namespace Elnevo.Graphics
{
    internal struct ScreenCoord
    {
        /// <summary>
        /// Fraction of the screen size on each axis, scaled by ScreenResolution in toScreen.
        /// </summary>
        public Vector2 Unit;
        /// <summary>
        /// Offset in pixels added after scaling, so it stays the same at any resolution.
        /// </summary>
        public Vector2 Pixels;
        public ScreenCoord(Vector2 unit)
        {
            this.Unit = unit;
            this.Pixels = Vector2.Zero;
        }
        public ScreenCoord(Vector2 unit, Vector2 pixels)
        {
            this.Unit = unit;
            this.Pixels = pixels;
        }
        public ScreenCoord(float unitX, float unitY)
        {
            this.Unit = new Vector2(unitX, unitY);
            this.Pixels = Vector2.Zero;
        }
        public ScreenCoord(float unitX, float unitY, float pixelX, float pixelY)
        {
            this.Unit = new Vector2(unitX, unitY);
            this.Pixels = new Vector2(pixelX, pixelY);
        }

        /// <summary>
        /// Example: with ScreenResolution 1280x720, Unit (0.5, 0.5) and Pixels (10, -20) give (650,
        /// 340). Before ScreenResolution is set the size is zero and only Pixels comes back.
        /// </summary>
        public static Vector2 toScreen(ScreenCoord sc)
        {
            Vector2 vec = sc.Unit;
            vec *= ScreenCoord.screenSize;
            vec += sc.Pixels;
            return vec;
        }
        public static Vector2 toScreenSafe(ScreenCoord sc, float safePercent)
        {
            // Half of the excluded fraction goes on each side: safePercent 0.9 gives a margin of
            // 0.05, so at 1280x720 the allowed range is 64..1216 on X and 36..684 on Y.
            float safeMargin = (1-safePercent)*0.5f;
            Vector2 safeStart = ScreenCoord.screenSize * safeMargin;
            Vector2 safeEnd = ScreenCoord.screenSize - safeStart;
            Vector2 safeVec = ScreenCoord.toScreen(sc);
            safeVec.X = MathHelper.Clamp(safeVec.X, safeStart.X, safeEnd.X);
            safeVec.Y = MathHelper.Clamp(safeVec.Y, safeStart.Y, safeEnd.Y);

            return safeVec;
        }
        public static Rectangle toRectangle(ScreenCoord topLeft, ScreenCoord botRight)
        {
            Vector2 top = ScreenCoord.toScreen(topLeft);
            Vector2 bot = ScreenCoord.toScreen(botRight);
            // Casting truncates each corner toward zero; width and height come out negative if
            // botRight lies left of or above topLeft.
            return new Rectangle((int)top.X, (int)top.Y, 
                (int)(bot.X-top.X), (int)(bot.Y-top.Y));
        }
        public static Rectangle toRectangleSafe(ScreenCoord topLeft, 
            ScreenCoord botRight, float safePercent)
        {
            // Each corner is clamped on its own, so a rectangle reaching past the safe area
            // shrinks to fit rather than moving.
            Vector2 safeTop = ScreenCoord.toScreenSafe(topLeft, safePercent);
            Vector2 safeBot = ScreenCoord.toScreenSafe(botRight, safePercent);
            return new Rectangle((int)safeTop.X, (int)safeTop.Y, 
                (int)(safeBot.X-safeTop.X), (int)(safeBot.Y-safeTop.Y));
        }
        /// <summary>
        /// The operators apply the same operation separately to Unit and to Pixels, so a pixel
        /// offset never mixes with a screen fraction.
        /// </summary>
        public static ScreenCoord operator +(ScreenCoord sc1, ScreenCoord sc2)
        {
            ScreenCoord sc = new ScreenCoord(sc1.Unit, sc1.Pixels);
            sc.Unit += sc2.Unit;
            sc.Pixels += sc2.Pixels;
            return sc;
        }
        public static ScreenCoord operator -(ScreenCoord sc1, ScreenCoord sc2)
        {
            ScreenCoord sc = new ScreenCoord(sc1.Unit, sc1.Pixels);
            sc.Unit -= sc2.Unit;
            sc.Pixels -= sc2.Pixels;
            return sc;
        }
        public static ScreenCoord operator *(ScreenCoord sc1, ScreenCoord sc2)
        {
            ScreenCoord sc = new ScreenCoord(sc1.Unit, sc1.Pixels);
            sc.Unit *= sc2.Unit;
            sc.Pixels *= sc2.Pixels;
            return sc;
        }
        public static ScreenCoord operator /(ScreenCoord sc1, ScreenCoord sc2)
        {
            ScreenCoord sc = new ScreenCoord(sc1.Unit, sc1.Pixels);
            sc.Unit /= sc2.Unit;
            sc.Pixels /= sc2.Pixels;
            return sc;
        }

        #region fields
        /// <summary>
        /// Shared by every ScreenCoord; zero until ScreenResolution is assigned.
        /// </summary>
        static Vector2 screenSize = Vector2.Zero;
        static Vector2 designRes = Vector2.Zero;
        /// <summary>
        /// Screen size divided by design size per axis; for example 1920x1080 over 1280x720 gives
        /// (1.5, 1.5).
        /// </summary>
        static Vector2 resConvert = Vector2.One;
        static float aspect = 16f/9f;
        public static Vector2 ScreenResolution
        {
            get { return screenSize; }
            set 
            { 
                screenSize = value;
                // Aspect is recomputed only here, so AspectRatio keeps its 16:9 default until a
                // resolution is assigned; resConvert is not touched here.
                aspect = screenSize.X / screenSize.Y;
            }
        }
        public static Vector2 DesignResolution 
        { 
            get { return designRes; }
            set 
            { 
                designRes = value; 
                // Uses the screen size at the time of this call, so changing ScreenResolution
                // afterwards leaves the factor unchanged until DesignResolution is set again.
                resConvert = screenSize/designRes;
            }
        }
        public static Vector2 ResConvertFactor { get { return resConvert; } }
        public static float AspectRatio{ get { return aspect; } }
        #endregion
    }
}
