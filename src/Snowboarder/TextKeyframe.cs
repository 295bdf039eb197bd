using Microsoft.Xna.Framework;

namespace Snowboarder
{
    /// <summary>
    /// A screen text as recorded for a replay: the values a ScreenText starts with.
    /// </summary>
    public class TextKeyframe
    {
        public string _text;
        public Vector2 _pos;
        public Vector2 _vel;
        public Vector2 _scale;
        public Vector2 _scaleVel;
        public float _life;
        public Color _color;

        public TextKeyframe() { }
        public TextKeyframe(TextKeyframe a)
        {
            _text = a._text;
            _pos = a._pos;
            _vel = a._vel;
            _scale = a._scale;
            _scaleVel = a._scaleVel;
            _life = a._life;
            _color = a._color;
        }
    }
}
