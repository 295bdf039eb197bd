/*
 * Draws the menu that currently has focus as a title bar with up to ten child rows under it. Draw
 * runs each frame and sizes every bar to the widest text, scrolls the visible window so the
 * highlighted child stays in view, and marks hidden rows with arrows. The focused menu and the
 * highlight index live in the MenuRenderer base class, whose input handling changes them between
 * frames. Initialize builds both textures Draw uses, and Font must be set before Draw because
 * every measurement reads it.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using Elnevo;
using Elnevo.Input;
using Elnevo.Graphics;

namespace Elnevo.UI
{
    /// <summary>
    /// A simple, default menu rendering implementation. Renders a list of menus onscreen.
    /// </summary>
    public class DefaultMenuRenderer : MenuRenderer
    {
        #region Members
        
        private SpriteFont mFont;
        private SpriteBatch mSpriteBatch;
        private Texture2D mBG, mArrow;

        /// <summary>
        /// Top-left corner of the title text; each background bar starts 2 pixels further left.
        /// </summary>
        private Vector2 mDrawPos = new Vector2(30, 30);
        private float mMinWidth = 50;

        private Color mColorTitleBG = Color.Black;
        private Color mColorTitleText = new Color(200, 200, 200);
        private Color mColorSelectedBG = Color.OrangeRed;
        private Color mColorSelectedText = Color.Black;
        private Color mColorUnselBG = Color.Orange;
        private Color mColorUnselText = new Color(32, 32, 32);

        /// <summary>
        /// The constructor replaces this rectangle, and the Font setter later replaces its height.
        /// </summary>
        private Rectangle mToolTipRect = new Rectangle(0, 0, 1280, 32);
        private Vector2 mToolTipTextOffset = new Vector2(100, 2);

        private bool mTooltipsEnabled = true;

        /// <summary>
        /// Kept between frames so the window scrolls only when the highlight leaves it.
        /// </summary>
        private int mMenuStart; //first menu to draw
        private int mMaxMenuCount = 10; //maximum menus to draw in a single menu

        #endregion

        public DefaultMenuRenderer(Game game, GraphicsDevice device, InputDispatcher dispatch)
            : base(game, device, dispatch)
        {
            mSpriteBatch = new SpriteBatch(device);

            PresentationParameters p = device.PresentationParameters;

            // The tooltip strip spans the full back buffer width and starts 85% of the way down,
            // for example at y 612 on a 720-high buffer. It stays 50 high until a font is
            // assigned.
            mToolTipRect = new Rectangle(0, (int)(p.BackBufferHeight * 0.85), p.BackBufferWidth, 50);
        }

        public override void Initialize()
        {
            base.Initialize();

            //Create the background texture (vertical gradient)
            mBG = new Texture2D(mGraphics, 32, 32, false, SurfaceFormat.Color);
            // A single 32x32 buffer is filled for the background and then refilled for the arrow.
            Color[] d = new Color[1024];

            for (int i = 0; i < 32; i++)
            {
                for (int e = 0; e < 32; e++)
                {
                    // Row i gets grey level 255 - i, from 255 at the top to 224 at the bottom.
                    // Every Draw call tints the texture with a colour, so each bar shows a faint
                    // vertical gradient.
                    d[i * 32 + e] = new Color((byte)(255 - i), (byte)(255 - i), (byte)(255 - i));
                }
            }

            mBG.SetData<Color>(d);

            mArrow = new Texture2D(mGraphics, 32, 32, false, SurfaceFormat.Color);

            for (int i = 0; i < 32; i++)
            {
                for (int e = 0; e < 32; e++)
                {
                    // Row i is lit where the column lies within i/2 of column 16. Row 0 lights
                    // only column 16, and row 31 lights columns 1 to 31, so the triangle points
                    // up.
                    int n = i / 2;
                    d[i * 32 + e] = (Math.Abs(e-16) <= n) ? Color.White : Color.TransparentBlack;
                }
            }

            // The second fill writes every pixel, so none of the gradient is left in the arrow.
            mArrow.SetData<Color>(d);
        }

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            // Tally porition info.
            Vector2 tPos = mDrawPos;

            // Begin drawing
            mSpriteBatch.Begin();

            /*
             * Find the widest menu item so that the background is the right width.
             */
            Menu sm = mSelectedMenu;

            // Text is measured in font units and scaled by ResConvertFactor. The width never drops
            // below mMinWidth.
            float maxWidth = Math.Max(mMinWidth, mFont.MeasureString(sm.getDisplayText()).X * ScreenCoord.ResConvertFactor.X);
            // Colour items need 32 extra pixels for the swatch, which is drawn 26 wide ending 2
            // pixels inside the bar's right edge.
            if (sm.GetType().Name == typeof(Menu_Color).Name)
                maxWidth += 32;

            for (int i = 0; i < sm.ChildCount; i++)
            {
                Vector2 td = mFont.MeasureString(sm.getChildAt(i).getDisplayText())*ScreenCoord.ResConvertFactor;
                if (sm.getChildAt(i).GetType().Name == typeof(Menu_Color).Name)
                    td.X += 32;

                maxWidth = Math.Max(maxWidth, td.X);
            }
            // Padding added after the widest entry is found.
            maxWidth += 6;

            // A list longer than the window reserves the same right-hand slot for the scroll
            // arrows.
            if (sm.ChildCount > mMaxMenuCount)
                maxWidth += 32;
            /*
             * Adapt the currently drawn first menu to what was highlighted last.
             */
            if (mHilightedMenu < mMenuStart)
                mMenuStart = mHilightedMenu;
            // Moving down past the window puts the highlight on its last row. With 10 rows and
            // highlight 12, mMenuStart becomes 3, showing children 3 to 12. Moving above the
            // window puts the highlight on its first row instead.
            if (mHilightedMenu >= mMenuStart + mMaxMenuCount)
                mMenuStart = Math.Max(0, mHilightedMenu - (mMaxMenuCount - 1));

            /*
             * Count how many child menus are drawn from the first one.
             */
            int cc = Math.Min( sm.ChildCount - mMenuStart, mMaxMenuCount);

            /*
             * Draw the title
             */
            mSpriteBatch.Draw(mBG, new Rectangle((int)tPos.X - 2, (int)tPos.Y, (int)maxWidth, (int)(Math.Ceiling(mFont.LineSpacing * ScreenCoord.ResConvertFactor.Y))), mColorTitleBG);
            // Text is drawn at the same ResConvertFactor scale used to measure it, so it fits the
            // bar.
            mSpriteBatch.DrawString(mFont, sm.getDisplayText(), tPos,
                mColorTitleText, 0, Vector2.Zero, ScreenCoord.ResConvertFactor, SpriteEffects.None, 0);
            if (sm.GetType().Name == typeof(Menu_Color).Name)
            {
                // The swatch is inset 4 pixels at the top and bottom of the bar.
                mSpriteBatch.Draw(mBG, new Rectangle((int)(tPos.X - 2 + maxWidth - 28), (int)(tPos.Y + 4), 26, (int)(mFont.LineSpacing * ScreenCoord.ResConvertFactor.Y) - 8), sm.CustomColor);
            }
            // Arrow for more-above
            if (mMenuStart > 0)
            {
                // The up arrow uses the swatch slot, so on a colour title it is drawn over the
                // swatch.
                mSpriteBatch.Draw(mArrow, new Rectangle((int)(tPos.X - 2 + maxWidth - 28), (int)(tPos.Y + 4), 26, (int)(mFont.LineSpacing * ScreenCoord.ResConvertFactor.Y) - 8), mColorTitleText);
            }
            // Each row moves down one scaled line, so the bars and text share a pitch.
            tPos.Y += mFont.LineSpacing * ScreenCoord.ResConvertFactor.Y;

            /*
             * Loop through the children and display
             */
            int top = mMenuStart + cc;
            // Only children in the window, from mMenuStart to mMenuStart + cc - 1, are drawn.
            for (int i = mMenuStart; i < top; i++)
            {
                mSpriteBatch.Draw(mBG, new Rectangle((int)tPos.X - 2, (int)tPos.Y, (int)maxWidth, (int)(Math.Ceiling(mFont.LineSpacing * ScreenCoord.ResConvertFactor.Y))), 
                    (i == mHilightedMenu) ? mColorSelectedBG : mColorUnselBG);
                mSpriteBatch.DrawString(mFont, sm.getChildAt(i).getDisplayText(), tPos,
                    (i == mHilightedMenu) ? mColorSelectedText : mColorUnselText, 0, Vector2.Zero, ScreenCoord.ResConvertFactor, SpriteEffects.None, 0);
                if (sm.getChildAt(i).GetType().Name == typeof(Menu_Color).Name)
                {
                    mSpriteBatch.Draw(mBG, new Rectangle((int)(tPos.X - 2 + maxWidth - 28), (int)(tPos.Y + 4), 26, (int)(mFont.LineSpacing * ScreenCoord.ResConvertFactor.Y) - 8), sm.getChildAt(i).CustomColor);
                }
                // Arrow for more-below
                if (i == top - 1 && i < sm.ChildCount - 1)
                {
                    // The down arrow appears only on the last drawn row, and only when more
                    // children follow it. The vertical flip turns the up triangle downward.
                    mSpriteBatch.Draw(mArrow, new Rectangle((int)(tPos.X - 2 + maxWidth - 28), (int)(tPos.Y + 4), 26, (int)(mFont.LineSpacing * ScreenCoord.ResConvertFactor.Y) - 8),
                        null,
                        mColorUnselText, 0, Vector2.Zero, SpriteEffects.FlipVertically, 0);
                }
                tPos.Y += mFont.LineSpacing * ScreenCoord.ResConvertFactor.Y;
            }

            /*
             * Draw the tooltip
             */
            if (mTooltipsEnabled && sm.getChildAt(mHilightedMenu).Tooltip.Length > 0)
            {
                mSpriteBatch.Draw(mBG, mToolTipRect, mColorTitleBG);
                // The text sits at (100, 2) from the strip's top-left corner.
                mSpriteBatch.DrawString(mFont, sm.getChildAt(mHilightedMenu).Tooltip, new Vector2(mToolTipRect.Left, mToolTipRect.Top) + mToolTipTextOffset,
                    mColorTitleText, 0, Vector2.Zero, ScreenCoord.ResConvertFactor, SpriteEffects.None, 0);
            }

            // End drawing
            mSpriteBatch.End();
        }

        /// <summary>
        /// Gives focus to m's parent and highlights the first child whose Name equals m's, or child
        /// 0 if none matches. m must have a parent. mHilightMemory is not written here, and Draw
        /// moves mMenuStart on the next frame.
        /// </summary>
        public void setSelectedMenu(Menu m)
        {
            mSelectedMenu = m.ParentMenu;
            mHilightedMenu = 0;
            for (int i = 0; i < mSelectedMenu.ChildCount; i++)
            {
                if (mSelectedMenu.getChildAt(i).Name == m.Name)
                {
                    mHilightedMenu = i;
                    break;
                }
            }
        }

        public SpriteFont Font
        {
            set
            {
                mFont = value;
                // The strip is one scaled line high plus 4 pixels. With a 24-unit line spacing and
                // factor 1 that is 28.
                mToolTipRect.Height = (int)(mFont.LineSpacing * ScreenCoord.ResConvertFactor.Y) + 4;
            }
        }

        public bool TooltipEnabled
        {
            get { return mTooltipsEnabled; }
            set { mTooltipsEnabled = value; }
        }

        public Vector2 UpperLeft
        {
            get { return mDrawPos; }
            set { mDrawPos = value; }
        }

        public float MinWidth
        {
            get { return mMinWidth; }
            set { mMinWidth = value; }
        }

        public Color ColorTitleBG
        {
            get { return mColorTitleBG; }
            set { mColorTitleBG = value; }
        }

        public Color ColorTitleText
        {
            get { return mColorTitleText; }
            set { mColorTitleText = value; }
        }

        public Color ColorSelectedBG
        {
            get { return mColorSelectedBG; }
            set { mColorSelectedBG = value; }
        }

        public Color ColorSelectedText
        {
            get { return mColorSelectedText; }
            set { mColorSelectedText = value; }
        }

        public Color ColorUnselectedBG
        {
            get { return mColorUnselBG; }
            set { mColorUnselBG = value; }
        }

        public Color ColorUnselectedText
        {
            get { return mColorUnselText; }
            set { mColorUnselText = value; }
        }
    }
}
