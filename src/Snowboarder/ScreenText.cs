/*
 * Holds one floating piece of screen text that moves and grows at constant rates for a limited
 * life, drawn through a TextureFont. update advances position and scale by their velocities times
 * elapsed. Every draw method returns without drawing once life is zero or below. Life is capped at
 * MaxLife whenever it is set. The default constructor leaves life at zero, so the text starts
 * hidden until set gives it new values.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Elnevo.UI;

namespace Snowboarder
{
    /// <summary>
    /// displays text drawn onto the screen for a certain amount of time
    /// similar to the way text appears and slowly floats up during combat in Final Fantasy games
    /// </summary>
    public class ScreenText
    {
        /// <summary>
        /// This is the upper bound on life in the constructor, in set and in Life, so a request of
        /// 30 is stored as 20.
        /// </summary>
        public static float MaxLife = 20.0f;

        private string _ShowText;
        private float _ShowLeft;
        private Vector2 _ShowPos;
        private Vector2 _ShowScale = Vector2.One;
        private Vector2 _ShowScaleVel = Vector2.One;
        private Vector2 _ShowVel = Vector2.Zero;
        private Color _ShowColor = Color.White;

        public ScreenText()
        {
            _ShowLeft = 0.0f; //by default is invisible.
        }
        public ScreenText(string displayString, Vector2 screenPos, Vector2 scale, Vector2 vel, Vector2 scaleVel, float lifeTime, Color col)
        {
            _ShowText = displayString;
            _ShowLeft = Math.Min(lifeTime, MaxLife);
            _ShowPos = screenPos;
            _ShowVel = vel;
            _ShowScale = scale;
            _ShowScaleVel = scaleVel;
            _ShowColor = col;
        }
        public void set(string displayString, Vector2 screenPos, Vector2 scale, Vector2 vel, Vector2 scaleVel, float lifeTime, Color col)
        {
            _ShowText = displayString;
            _ShowLeft = Math.Min(lifeTime, MaxLife);
            _ShowPos = screenPos;
            _ShowVel = vel;
            _ShowScale = scale;
            _ShowScaleVel = scaleVel;
            _ShowColor = col;
        }

        public void update(float elapsed)
        {
            // update checks >= 0 while drawing checks <= 0. A text with exactly zero life still
            // moves on its next update but is not drawn.
            if (_ShowLeft >= 0.0f)
            {
                _ShowLeft -= elapsed;
                _ShowPos.X += _ShowVel.X * elapsed;
                _ShowPos.Y += _ShowVel.Y * elapsed;
                _ShowScale.X += _ShowScaleVel.X * elapsed;
                _ShowScale.Y += _ShowScaleVel.Y * elapsed;
            }
        }
        /// <summary>
        /// draw the string attributes of this object
        /// </summary>
        public void drawMe(TextureFont font)
        {
            if (_ShowLeft <= 0.0f)
                return;
            // _ShowText is passed by ref, so the font call is able to replace the stored string.
            font.drawString(ref _ShowText, _ShowPos, _ShowScale, _ShowColor);
        }
        /// <summary>
        /// These overloads draw shifted by posOffset and in col, and leave the stored position and
        /// colour unchanged.
        /// </summary>
        public void drawMe(TextureFont font, Vector2 posOffset, Color col)
        {
            if (_ShowLeft <= 0.0f)
                return;
            font.drawString(ref _ShowText, _ShowPos + posOffset, _ShowScale, col);
        }
        public void drawMeCentered(TextureFont font)
        {
            if (_ShowLeft <= 0.0f)
                return;
            font.drawStringCentered(ref _ShowText, _ShowPos, _ShowScale, _ShowColor);
        }
        public void drawMeCentered(TextureFont font, Vector2 posOffset, Color col)
        {
            if (_ShowLeft <= 0.0f)
                return;
            font.drawStringCentered(ref _ShowText, _ShowPos + posOffset, _ShowScale, col);
        }
        public float Life
        {
            get { return _ShowLeft; }
            set { _ShowLeft = Math.Min(value, MaxLife); }
        }
        public Vector2 Pos { get { return _ShowPos; } }
        public Vector2 Scale { get { return _ShowScale; } }
        public string Text { set { _ShowText = value; } get { return _ShowText; } }
    }
}
