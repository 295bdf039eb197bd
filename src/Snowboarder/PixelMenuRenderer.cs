/*
 * Draws the selected menu as a framed, pixel-styled panel: a title, a scrolling window of up to
 * eight child rows, and, under icon-list and colour-list rows, a horizontal strip of choices
 * centred on the current one. Draw first moves the scroll window so the highlighted row is
 * visible, then measures the frame from the title and the visible rows, then draws the frame with
 * one stretched white texture. It then makes two passes over the visible rows from the same start
 * point: text through the TextureFont, then icons and swatches through the SpriteBatch. Both
 * passes, and the measuring loop, must move down by the same amounts for the strips to line up
 * with their rows. Update drives the blinking scroll arrows and the cycling highlight colour
 * through one elapsed-time counter, and setSelectedMenu picks which menu and row are shown.
 */
using System;
using System.Linq;
using Elnevo;
using Elnevo.Graphics;
using Elnevo.Input;
using Elnevo.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;



namespace Snowboarder
{
    public class PixelMenuRenderer : MenuRenderer
    {
        /// <summary>
        /// Top-left anchor of the title text; the frame extends above and to the left of it by the
        /// half-title, marker and padding offsets computed in Draw.
        /// </summary>
        private Vector2 _DrawPos = new Vector2(50, 50);
        private Vector2 _TitleScale = new Vector2(6, 6);
        private Color _TitleColor = Color.Magenta;

        /// <summary>
        /// One unit of ElementScale, times the resolution factor, also sets the border thickness,
        /// the shadow offset and the padding, so changing it resizes the whole frame.
        /// </summary>
        private Vector2 _ElementScale = new Vector2(4, 4);
        private Color _ElementColor = new Color(0.6f, 0.6f, 0.6f);
        private Color _HilightColor = new Color(1.0f, 0.1765f, 0.1765f);

        private TextureFont _Font;

        private Texture2D _BackTex;
        private SpriteBatch _SpriteBatch;

        /// <summary>
        /// Index of the first visible child; with _MaxElements at 8, rows _StartElement through
        /// _StartElement + 7 are drawn.
        /// </summary>
        private int _StartElement = 0;
        private int _MaxElements = 8;

        private float _SecondsElapsed = 0;

        /// <summary>
        /// The arrows blink by tenths of a second: the counter is multiplied by 10, and the arrow
        /// is white when the tenths digit is above 5, otherwise black.
        /// </summary>
        private int _BlinkMultiplier = 10;
        private int _BlinkOn = 5;

        public PixelMenuRenderer(Game game, GraphicsDevice device, InputDispatcher dispatch)
            : base(game, device, dispatch)
        {
            // A 2x2 all-white texture that Draw stretches and tints for the backdrop, borders,
            // separator lines, the highlight box and the colour swatches.
            _BackTex = new Texture2D(device, 2, 2, false, SurfaceFormat.Color);
            Color[] pixels = { Color.White, Color.White, Color.White, Color.White };
            _BackTex.SetData(pixels);

            _SpriteBatch = new SpriteBatch(device);
        }


        public override void Initialize()
        {
            base.Initialize();
        }

        protected override void LoadContent()
        {

            base.LoadContent();
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            // Accumulated seconds feed both the arrow blink and the hue of the box behind the
            // centred icon, so both stop changing if Update is not called.
            _SecondsElapsed += (float)gameTime.ElapsedRealTime.TotalSeconds;

            // Resetting once past 200000 seconds keeps the counter bounded; the blink phase and
            // the highlight hue restart from zero at that point.
            if (_SecondsElapsed > 200000) _SecondsElapsed = 0;

        }

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            // Slides the scroll window just far enough to contain the highlighted row. Example:
            // window 0..7 and highlight 10 gives start 10 - 7 = 3, showing 3..10; highlight 2 with
            // start 3 gives start 2.
            if (mHilightedMenu < _StartElement)
            {
                _StartElement = mHilightedMenu;
            }
            else if (mHilightedMenu >= _StartElement + _MaxElements)
            {
                _StartElement = mHilightedMenu - (_MaxElements - 1);
            }
            Vector2 cur = _DrawPos;
            // cur tracks where text is drawn, while frameCorner becomes the top-left corner of the
            // frame after the title, marker and padding offsets are subtracted. The second pass
            // restarts from cur, so the two must not share a value.
            Vector2 frameCorner = _DrawPos; // keep these separate

            Menu m = mSelectedMenu;

            // Example: at 2.73 seconds currMulti is 27, 27 % 10 = 7 is above 5, so the arrows show
            // white; between x.0 and x.6 seconds they show black.
            int currMulti = (int)(_SecondsElapsed * _BlinkMultiplier);
            bool showElement = ((currMulti % _BlinkMultiplier) > _BlinkOn);

            Vector2 titleSize = _Font.stringSize(m.getDisplayText(), _TitleScale * ScreenCoord.ResConvertFactor);
            // The frame starts as the title's measured size, then grows to the widest entry and the
            // height of the visible rows.
            Vector2 frameSize = titleSize;

            // The frame top sits half a title height above the anchor, so the title appears inset
            // from the top border.
            frameCorner.Y -= titleSize.Y * 0.5f;

            // Width is taken from every child, visible or not, so the frame does not change width
            // while scrolling; height counts only the rows in the window.
            for (int i = 0; i < m.ChildCount; i++)
            {
                Vector2 thisElement = _Font.stringSize(m.getChildAt(i).getDisplayText(), _ElementScale * ScreenCoord.ResConvertFactor);
                Vector2 pixelSize = new Vector2(m.getChildAt(i).PixelWidth, m.getChildAt(i).PixelHeight) * ScreenCoord.ResConvertFactor;

                if (m.getChildAt(i).UseDisplayWidth)
                {
                    frameSize.X = Math.Max(frameSize.X, thisElement.X);
                }
                if (m.getChildAt(i).UsePixelWidth)
                {
                    frameSize.X = Math.Max(frameSize.X, pixelSize.X);
                }

                if (i >= _StartElement && i < _StartElement + _MaxElements)
                {
                    if (m.getChildAt(i).UseDisplayHeight)
                    {
                        // Rows are spaced at 0.8 of the measured text height. An icon-list row
                        // also reserves a caption line at two-thirds scale plus three
                        // element-scale units, matching what the two drawing passes advance.
                        frameSize.Y += thisElement.Y * 0.8f;

                        if (m.getChildAt(i).GetType() == typeof(Menu_IconList))
                        {
                            frameSize.Y += (thisElement.Y * 0.6667f * 0.8f + _ElementScale.Y * 3 * ScreenCoord.ResConvertFactor.Y);
                        }
                    }
                    if (m.getChildAt(i).UsePixelHeight)
                    {
                        frameSize.Y += pixelSize.Y;
                    }
                }
            }

            // The highlight marker is drawn to the left of the row text, so its width is added on
            // both sides of the frame and the corner is moved left by it.
            string str = "== ";
            float shift = _Font.stringWidth(ref str, _ElementScale.X * ScreenCoord.ResConvertFactor.X);
            frameSize.X += shift * 2;

            frameCorner.X -= shift;

            // Four element-scale units of padding on each side. Example: ElementScale 4 with
            // factor 1 gives 16 pixels, moving the corner 16 up and left and enlarging the frame
            // by 32.
            Vector2 padding = _ElementScale * ScreenCoord.ResConvertFactor * 4;
            frameCorner -= padding;
            frameSize += padding * 2;

            _SpriteBatch.Begin();
            // Translucent black backdrop, then four white borders one element-scale unit thick:
            // left, right, top and bottom.
            _SpriteBatch.Draw(_BackTex, new Rectangle((int)frameCorner.X, (int)frameCorner.Y, (int)frameSize.X, (int)frameSize.Y), new Color(0, 0, 0, 0.65f));
            _SpriteBatch.Draw(_BackTex, new Rectangle((int)frameCorner.X, (int)frameCorner.Y, (int)(_ElementScale.X * ScreenCoord.ResConvertFactor.X), (int)frameSize.Y), Color.White);
            _SpriteBatch.Draw(_BackTex, new Rectangle((int)(frameCorner.X + frameSize.X - _ElementScale.X * ScreenCoord.ResConvertFactor.X), (int)frameCorner.Y, (int)(_ElementScale.X * ScreenCoord.ResConvertFactor.X), (int)frameSize.Y), Color.White);
            _SpriteBatch.Draw(_BackTex, new Rectangle((int)frameCorner.X, (int)frameCorner.Y, (int)frameSize.X, (int)(_ElementScale.Y * ScreenCoord.ResConvertFactor.Y)), Color.White);
            _SpriteBatch.Draw(_BackTex, new Rectangle((int)frameCorner.X, (int)(frameCorner.Y + frameSize.Y - _ElementScale.Y * ScreenCoord.ResConvertFactor.Y), (int)frameSize.X, (int)(_ElementScale.Y * ScreenCoord.ResConvertFactor.Y)), Color.White);
            // Separator line just below the title, inset by three border widths from each side.
            _SpriteBatch.Draw(_BackTex, new Rectangle((int)(frameCorner.X + _ElementScale.X * ScreenCoord.ResConvertFactor.X * 3), (int)(frameCorner.Y + titleSize.Y + _ElementScale.Y * ScreenCoord.ResConvertFactor.Y), (int)(frameSize.X - _ElementScale.X * ScreenCoord.ResConvertFactor.X * 6), (int)(_ElementScale.Y * ScreenCoord.ResConvertFactor.Y)), Color.White);
            _SpriteBatch.End();

            _Font.begin();

            // Point sampling picks the nearest texel, so the scaled font keeps hard pixel edges.
            GraphicsDevice.SamplerStates[0] = SamplerState.PointClamp;
            // Each text is drawn twice: a dark translucent shadow one scale unit to the right
            // first, then the coloured text over it.
            _Font.drawString(m.getDisplayText(), cur + new Vector2(_TitleScale.X * ScreenCoord.ResConvertFactor.X, 0), _TitleScale * ScreenCoord.ResConvertFactor, new Color(0, 0, 0, 100));
            _Font.drawString(m.getDisplayText(), cur, _TitleScale * ScreenCoord.ResConvertFactor, _TitleColor);

            // Rows start 0.8 of the title's height below the anchor.
            cur.Y += _Font.stringSize(m.getDisplayText(), _TitleScale * ScreenCoord.ResConvertFactor).Y * 0.8f;

            // Saved so the second pass can restart at the first row's position.
            Vector2 pipCur = cur;


            for (int i = _StartElement; i < _StartElement + _MaxElements; i++)
            {
                // Stops early when the menu has fewer children than the window holds.
                if (i >= m.ChildCount) break;
                {
                    if (i == mHilightedMenu)
                    {
                        string text = "== ";
                        // The "== " marker ends exactly at the row's x position, because its own
                        // width is subtracted from cur.
                        _Font.drawString(ref text, cur - new Vector2(_Font.stringWidth(ref text, _ElementScale.X * ScreenCoord.ResConvertFactor.X), 0) + new Vector2(_ElementScale.X * ScreenCoord.ResConvertFactor.X, 0), _ElementScale * ScreenCoord.ResConvertFactor, new Color(0, 0, 0, 100));
                        _Font.drawString(ref text, cur - new Vector2(_Font.stringWidth(ref text, _ElementScale.X * ScreenCoord.ResConvertFactor.X), 0), _ElementScale * ScreenCoord.ResConvertFactor, _HilightColor);
                    }

                    _Font.drawString(m.getChildAt(i).getDisplayText(), cur + new Vector2(_ElementScale.X * ScreenCoord.ResConvertFactor.X, 0), _ElementScale * ScreenCoord.ResConvertFactor, new Color(0, 0, 0, 100));
                    _Font.drawString(m.getChildAt(i).getDisplayText(), cur, _ElementScale * ScreenCoord.ResConvertFactor, (i == mHilightedMenu) ? _HilightColor : _ElementColor);

                    // The caption of the current icon is placed as the strip is in the second
                    // pass: one text line down, then IconPadding, then half an icon to the icon
                    // centre, then one caption line; x is the strip's centre at half PixelWidth.
                    if (m.getChildAt(i).GetType() == typeof(Menu_IconList))
                    {
                        Menu_IconList l = (Menu_IconList)m.getChildAt(i);
                        
                        Vector2 icon = cur;
                        icon.Y += _Font.stringSize(l.getDisplayText(), _ElementScale * ScreenCoord.ResConvertFactor).Y * 0.8f;

                        icon.Y += l.IconPadding * ScreenCoord.ResConvertFactor.Y;
                        icon.X += l.PixelWidth * 0.5f * ScreenCoord.ResConvertFactor.X;

                        Vector2 iconSize = new Vector2(l.IconSize, l.IconSize) * ScreenCoord.ResConvertFactor;

                        icon.Y += iconSize.Y * 0.5f;

                        icon.Y += _Font.stringSize(l.CurrentName, _ElementScale * 0.6667f * ScreenCoord.ResConvertFactor).Y * 0.8f;
                        _Font.drawStringCentered(l.CurrentName, icon + new Vector2(_ElementScale.X * 0.6667f * ScreenCoord.ResConvertFactor.X, 0), _ElementScale * 0.6667f * ScreenCoord.ResConvertFactor, new Color(0, 0, 0, 100));
                        _Font.drawStringCentered(l.CurrentName, icon, _ElementScale * 0.6667f * ScreenCoord.ResConvertFactor, (i == mHilightedMenu) ? _HilightColor : _ElementColor);
                    }

                    // An up arrow on the first visible row when rows above are hidden, a down
                    // arrow on the last slot of the window when rows below are hidden; both sit
                    // nine units in from the frame's right edge.
                    if (i == _StartElement && i > 0)
                    {
                        _Font.drawString("▲", new Vector2(frameCorner.X + frameSize.X - _ElementScale.X * ScreenCoord.ResConvertFactor.X * 9, cur.Y), _ElementScale * ScreenCoord.ResConvertFactor, (showElement) ? Color.White : Color.Black);
                    }
                    else if (i == _StartElement + _MaxElements - 1 && i < m.ChildCount - 1)
                    {
                        _Font.drawString("▼", new Vector2(frameCorner.X + frameSize.X - _ElementScale.X * ScreenCoord.ResConvertFactor.X * 9, cur.Y), _ElementScale * ScreenCoord.ResConvertFactor, (showElement) ? Color.White : Color.Black);
                    }
                    
                    // This advance must match the measuring loop and the second pass, or the frame
                    // height and the icon strips drift away from the text.
                    if (m.getChildAt(i).UseDisplayHeight)
                    {
                        cur.Y += _Font.stringSize(m.getChildAt(i).getDisplayText(), _ElementScale * ScreenCoord.ResConvertFactor).Y * 0.8f;

                        if (m.getChildAt(i).GetType() == typeof(Menu_IconList))
                        {
                            cur.Y += _Font.stringSize(m.getChildAt(i).getDisplayText(), _ElementScale * ScreenCoord.ResConvertFactor).Y * 0.6667f * 0.8f;
                            cur.Y += _ElementScale.Y * 3 * ScreenCoord.ResConvertFactor.Y;
                        }
                    }
                    if (m.getChildAt(i).UsePixelHeight)
                    {
                        cur.Y += m.getChildAt(i).PixelHeight * ScreenCoord.ResConvertFactor.Y;
                    }
                }
            }


            _Font.end();

            // The second pass replays the row positions from the first visible row.
            cur = pipCur;

            // Icons and swatches are drawn after the text has been drawn.
            _SpriteBatch.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Deferred, SaveStateMode.None, Matrix.Identity);
            GraphicsDevice.SamplerStates[0] = SamplerState.PointClamp;
            for (int i = _StartElement; i < _StartElement + _MaxElements; i++)
            {
                if (i >= m.ChildCount) break;
                {
                    // The checks compare exact runtime types, so a subclass of either list type
                    // gets no strip.
                    if (m.getChildAt(i).GetType() == typeof(Menu_IconList) || m.getChildAt(i).GetType() == typeof(Menu_HSVList))
                    {
                        Menu_IconList iL = (m.getChildAt(i).GetType() == typeof(Menu_IconList) ? (Menu_IconList)m.getChildAt(i) : null);
                        Menu_HSVList hSVL = (m.getChildAt(i).GetType() == typeof(Menu_HSVList) ? (Menu_HSVList)m.getChildAt(i) : null);

                        Vector2 icon = cur;

                        Vector2 iconSize = Vector2.Zero;
                        int iconDrawCount = 0;
                        float iconPadding = 0f;

                        if (iL != null)
                        {
                            icon.Y += _Font.stringSize(iL.getDisplayText(), _ElementScale * ScreenCoord.ResConvertFactor).Y * 0.8f;

                            icon.Y += iL.IconPadding * ScreenCoord.ResConvertFactor.Y;
                            icon.X += iL.PixelWidth * 0.5f * ScreenCoord.ResConvertFactor.X;

                            iconSize = new Vector2(iL.IconSize, iL.IconSize) * ScreenCoord.ResConvertFactor;

                            // Half the draw count goes on each side of the centre item. Example:
                            // IconDrawCount 5 gives 2, so u runs -2..2 and draws five icons; a
                            // count of 4 also gives 2 and still draws five.
                            iconDrawCount  = iL.IconDrawCount / 2;
                            iconPadding = iL.IconPadding;
                        }
                        else if (hSVL != null)
                        {
                            icon.Y += _Font.stringSize(hSVL.getDisplayText(), _ElementScale * ScreenCoord.ResConvertFactor).Y * 0.8f;

                            icon.Y += hSVL.IconPadding * ScreenCoord.ResConvertFactor.Y;
                            icon.X += hSVL.PixelWidth * 0.5f * ScreenCoord.ResConvertFactor.X;

                            iconSize = new Vector2(hSVL.IconSize, hSVL.IconSize) * ScreenCoord.ResConvertFactor;

                            iconDrawCount = hSVL.IconDrawCount / 2;
                            iconPadding = hSVL.IconPadding;
                        }

                        for (int u = -iconDrawCount; u <= iconDrawCount; u++)
                        {
                            // Neighbours of the selected item are addressed by offset and wrapped
                            // so the strip loops around the list.
                            int iconNumber = (iL != null ? iL.SelectedItem + u : hSVL.SelectedItem + u);

                            // this number is to wrap around our 0-based lists... 
                            if (iL != null)
                            {
                                // The remainder keeps the wrap in range even when half the draw
                                // count is larger than the item or colour count.
                                if (iconNumber < 0)
                                {
                                    // C# remainder keeps the sign of the left operand. Example
                                    // with 5 items: -2 % 5 = -2, giving 5 - 2 = 3; -7 gives 3 as
                                    // well.
                                    iconNumber = iL.ItemCount + iconNumber % iL.ItemCount;
                                }
                                // Also catches the value left at the count itself by the first
                                // branch: -5 gives 5 + 0 = 5, then 5 % 5 = 0.
                                if (iconNumber > iL.ItemCount - 1)
                                {
                                    iconNumber = iconNumber % iL.ItemCount;
                                }
                            }
                            else if(hSVL != null)
                            {
                                if (iconNumber < 0)
                                {
                                    // Colour entries are indexed over hues and greys as one list
                                    // of HueCount + GreyCount entries, wrapped the same way as the
                                    // icon list.
                                    iconNumber = hSVL.HueCount + hSVL.GreyCount + iconNumber % (hSVL.HueCount + hSVL.GreyCount);
                                }
                                if (iconNumber > hSVL.HueCount + hSVL.GreyCount - 1)
                                {
                                    iconNumber = iconNumber % (hSVL.HueCount + hSVL.GreyCount);
                                }
                            }


                            // Each step of u moves one icon width plus the padding. Example: icon
                            // size 32, padding 8, factor 1 puts u = -2 at 80 pixels left of the
                            // centre.
                            Vector2 iconCur = icon + new Vector2(iconSize.X, 0) * u + new Vector2(iconPadding * ScreenCoord.ResConvertFactor.X, 0) * u;

                            if (u == 0)
                            {
                                // Box behind the centre item, larger than the icon by the padding;
                                // its hue argument grows by 360 for each elapsed second.
                                _SpriteBatch.Draw(_BackTex, new Rectangle((int)(iconCur.X - iconSize.X * 0.5f - iconPadding * 0.5f * ScreenCoord.ResConvertFactor.X), (int)(iconCur.Y - iconSize.X * 0.5f - iconPadding * 0.5f * ScreenCoord.ResConvertFactor.Y), (int)(iconSize.X + iconPadding * ScreenCoord.ResConvertFactor.X), (int)(iconSize.Y + iconPadding * ScreenCoord.ResConvertFactor.Y)), ColorExtensions.fromHSV(_SecondsElapsed * 360, 1, 1));
                            }

                            if (iL != null)
                            {
                                // An item with no Icon leaves its slot empty; the centre box is
                                // still drawn.
                                if (iL.getIconItemAt(iconNumber).Icon != null)
                                {
                                    // The source rectangle is scaled to iconSize and drawn from
                                    // the top-left corner, half an icon up and left of the slot
                                    // centre.
                                    _SpriteBatch.Draw(iL.getIconItemAt(iconNumber).Icon, iconCur - iconSize * 0.5f, iL.getIconItemAt(iconNumber).IconRect, Color.White, 0, Vector2.Zero, iconSize / new Vector2(iL.getIconItemAt(iconNumber).IconRect.Width, iL.getIconItemAt(iconNumber).IconRect.Height), iL.IconEffects, 0);
                                    if (iL.getIconItemAt(iconNumber).Locked)
                                    {
                                        // The lock mark's bottom-right corner sits on the
                                        // icon's bottom-right corner: the half-size shift and the
                                        // centre origin each move it half a lock-size up and left.
                                        _SpriteBatch.Draw(iL.LockTexture, iconCur + iconSize * 0.5f - new Vector2(iL.LockTexture.Width, iL.LockTexture.Height) * 0.5f, null, Color.White, 0, new Vector2(iL.LockTexture.Width * 0.5f, iL.LockTexture.Height * 0.5f), Vector2.One, SpriteEffects.None, 0);
                                    }
                                }
                            }
                            else if(hSVL != null)
                            {
                                // A swatch is the white texture stretched to iconSize and tinted
                                // with the entry's hue, saturation and value.
                                _SpriteBatch.Draw(_BackTex, iconCur - iconSize * 0.5f, new Rectangle(0, 0, 2, 2), ColorExtensions.fromHSV(hSVL.HueAt(iconNumber), hSVL.SaturationAt(iconNumber), hSVL.ValueAt(iconNumber)), 0, Vector2.Zero, iconSize / new Vector2(_BackTex.Width, _BackTex.Height), SpriteEffects.None, 0);
                            }
                        }
                        // Moves below the strip for the underline: half an icon, then the padding,
                        // then for icon lists the caption line.
                        icon.Y += iconSize.Y * 0.5f;

                        icon.Y += iconPadding * ScreenCoord.ResConvertFactor.Y;

                        if (iL != null)
                        {
                            icon.Y += _Font.stringSize(iL.CurrentName, _ElementScale * 0.6667f * ScreenCoord.ResConvertFactor).Y * 0.8f;
                            // Underline one element-scale unit thick, as wide as the row's
                            // PixelWidth from the row's left x.
                            _SpriteBatch.Draw(_BackTex, new Rectangle((int)cur.X, (int)icon.Y, (int)(iL.PixelWidth * ScreenCoord.ResConvertFactor.X), (int)(_ElementScale.Y * ScreenCoord.ResConvertFactor.Y)), Color.White);
                        }
                        else if (hSVL != null)
                        {
                            _SpriteBatch.Draw(_BackTex, new Rectangle((int)cur.X, (int)icon.Y, (int)(hSVL.PixelWidth * ScreenCoord.ResConvertFactor.X), (int)(_ElementScale.Y * ScreenCoord.ResConvertFactor.Y)), Color.White);
                        }
                    }

                    // Same advance as the text pass, so the next row's strip starts where its text
                    // was drawn.
                    if (m.getChildAt(i).UseDisplayHeight)
                    {
                        cur.Y += _Font.stringSize(m.getChildAt(i).getDisplayText(), _ElementScale * ScreenCoord.ResConvertFactor).Y * 0.8f;
                        if (m.getChildAt(i).GetType() == typeof(Menu_IconList))
                        {
                            cur.Y += _Font.stringSize(m.getChildAt(i).getDisplayText(), _ElementScale * ScreenCoord.ResConvertFactor).Y * 0.6667f * 0.8f;
                            cur.Y += _ElementScale.Y * 3 * ScreenCoord.ResConvertFactor.Y;
                        }
                    }
                    if (m.getChildAt(i).UsePixelHeight)
                    {
                        cur.Y += m.getChildAt(i).PixelHeight * ScreenCoord.ResConvertFactor.Y;
                    }
                }
            }

            _SpriteBatch.End();

        }

        /// <summary>
        /// Shows the parent of m and highlights the first child whose Name equals m's; with no
        /// match the highlight stays on row 0. The scroll window is reset so Draw recomputes it
        /// from the top.
        /// </summary>
        public void setSelectedMenu(Menu m)
        {
            mSelectedMenu = m.ParentMenu;
            mHilightedMenu = 0;
            this._StartElement = 0;

            for (int i = 0; i < mSelectedMenu.ChildCount; i++)
            {
                if (mSelectedMenu.getChildAt(i).Name == m.Name)
                {
                    mHilightedMenu = i;
                    break;
                }
            }
        }

        /// <summary>
        /// Moving this moves the whole panel, since the frame is derived from it each frame.
        /// </summary>
        public Vector2 UpperLeft
        {
            get { return _DrawPos; }
            set { _DrawPos = value; }
        }

        public Vector2 TitleScale
        {
            get { return _TitleScale; }
            set { _TitleScale = value; }
        }

        public Color TitleColor
        {
            get { return _TitleColor; }
            set { _TitleColor = value; }
        }

        public Vector2 ElementScale
        {
            get { return _ElementScale; }
            set { _ElementScale = value; }
        }

        public Color ElementColor
        {
            get { return _ElementColor; }
            set { _ElementColor = value; }
        }

        /// <summary>
        /// Draw calls into the font without a null check, so it has to be assigned before the first
        /// Draw.
        /// </summary>
        public TextureFont Font
        {
            get { return _Font; }
            set { _Font = value; }
        }
    }
}
