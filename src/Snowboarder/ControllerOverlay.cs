using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using XGamePad = Microsoft.Xna.Framework.Input.GamePad;
using Elnevo.Input;
using System.IO;

namespace Snowboarder
{
    /// <summary>
    /// displays a gamepad's inputs, and can also store the input to write to a file or read from a replay file
    /// </summary>
    class ControllerOverlay : Recordable
    {
        protected Texture2D _BaseTex;
        protected Texture2D _StickTex;
        protected Texture2D _TriggersTex;

        protected Vector2 _BaseOrigin;
        protected Vector2 _StickOrigin;
        protected Vector2 _TriggersOrigin;
        protected Vector2 _LSOffset = new Vector2(-8.0f, -4.0f);
        protected Vector2 _RSOffset = new Vector2(4.0f, 1.0f);
        protected Vector2 _TriggerOffset = new Vector2(0.0f, -13.0f);

        protected float _StickMaxMove = 3.0f;
        protected float _TriggerThreshold = 0.5f;

        protected InputDispatcher _InputDispatcher;

        protected float _LS;
        protected float _RS;
        protected bool _Triggers;
        protected int _Player;
        /// <summary>
        /// One recorded sample. TriggerOn is a byte, 1 or 0, matching the single byte written per
        /// keyframe in saveReplay.
        /// </summary>
        protected struct ControllerKeyframe
        {
            public float LS;
            public float RS;
            public byte TriggerOn;
        }
        /// <summary>
        /// Keys are replay times kept in ascending order, which the forward walk in setPlaybackTime
        /// depends on.
        /// </summary>
        protected SortedList<float, ControllerKeyframe> _Keyframes = new SortedList<float,ControllerKeyframe>();

        public ControllerOverlay(ContentManager content, InputDispatcher dispatch, int player)
        {
            _InputDispatcher = dispatch;
            _Player = player;

            _BaseTex = content.Load<Texture2D>("Textures/controller_base");
            _StickTex = content.Load<Texture2D>("Textures/controller_stick");
            _TriggersTex = content.Load<Texture2D>("Textures/controller_triggers");

            _BaseOrigin = new Vector2(_BaseTex.Width * 0.5f, _BaseTex.Height * 0.5f);
            _StickOrigin = new Vector2(_StickTex.Width * 0.5f, _StickTex.Height * 0.5f);
            _TriggersOrigin = new Vector2(_TriggersTex.Width * 0.5f, _TriggersTex.Height * 0.5f);
        }
        /// <summary>
        /// get input states from the gamepad for this frame
        /// </summary>
        public void update()
        {
            _LS = _InputDispatcher.getInputStateFloatCurrent(_Player, "BODY_RIGHT");
            _RS = _InputDispatcher.getInputStateFloatCurrent(_Player, "BODY_LEFT");
            // A trigger counts as held only when strictly above _TriggerThreshold, so with 0.5 an
            // input of exactly 0.5 is off.
            _Triggers = _InputDispatcher.getInputStateFloatCurrent(_Player, "SLOWDOWN1") > _TriggerThreshold || _InputDispatcher.getInputStateFloatCurrent(_Player, "SLOWDOWN2") > _TriggerThreshold;
        }
        /// <summary>
        /// visually display the base image and sticks/triggers images appropriate to input this frame
        /// </summary>
        /// <param name="sb"></param>
        /// <param name="pos"></param>
        /// <param name="scale"></param>
        /// <param name="alpha"></param>
        public void draw(SpriteBatch sb, Vector2 pos, Vector2 scale, float alpha)
        {
            // All parts share depth 0, so layering follows the batch's sort mode; in call order
            // the base and sticks cover the triggers.
            if (_Triggers)
                sb.Draw(_TriggersTex, pos + _TriggerOffset * scale, new Rectangle(0, 0, _TriggersTex.Width, _TriggersTex.Height), new Color(1.0f,1.0f,1.0f,alpha), 0.0f, _TriggersOrigin, scale, SpriteEffects.None, 0.0f);

            sb.Draw(_BaseTex, pos, new Rectangle(0, 0, _BaseTex.Width, _BaseTex.Height), new Color(1.0f, 1.0f, 1.0f, alpha), 0.0f, _BaseOrigin, scale, SpriteEffects.None, 0.0f);
            // Stick input moves the stick only vertically, negated because screen Y grows
            // downward. Full input 1.0 at scale 2 sits 1 * 3 * 2 = 6 pixels above its rest offset.
            sb.Draw(_StickTex, pos + _LSOffset * scale + new Vector2(0.0f, -_LS) * _StickMaxMove * scale.X, new Rectangle(0, 0, _StickTex.Width, _StickTex.Height), new Color(1.0f, 1.0f, 1.0f, alpha), 0.0f, _StickOrigin, scale, SpriteEffects.None, 0.0f);
            sb.Draw(_StickTex, pos + _RSOffset * scale + new Vector2(0.0f, -_RS) * _StickMaxMove * scale.X, new Rectangle(0, 0, _StickTex.Width, _StickTex.Height), new Color(1.0f, 1.0f, 1.0f, alpha), 0.0f, _StickOrigin, scale, SpriteEffects.None, 0.0f);
        }

        public int Player { set { _Player = value; } }

        /// <summary>
        /// begin storing this frames input in the replay file
        /// </summary>
        /// <param name="currentTime"></param>
        /// <param name="forced"></param>
        public void addKeyframe(float currentTime, bool forced)
        {
            ControllerKeyframe kf = new ControllerKeyframe();
            kf.LS = _InputDispatcher.getInputStateFloatCurrent(_Player, "BODY_RIGHT");
            kf.RS = _InputDispatcher.getInputStateFloatCurrent(_Player, "BODY_LEFT");
            kf.TriggerOn = (_InputDispatcher.getInputStateFloatCurrent(_Player, "SLOWDOWN1") > _TriggerThreshold || _InputDispatcher.getInputStateFloatCurrent(_Player, "SLOWDOWN2") > _TriggerThreshold) ? (byte)1 : (byte)0;
            // Recording twice at the same time replaces the earlier keyframe instead of adding a
            // second one.
            _Keyframes[currentTime] = kf;
        }
        /// <summary>
        /// erase all of the stored data in the replay
        /// </summary>
        public void clearKeyframes()
        {
            _Keyframes.Clear();
        }
        /// <summary>
        /// fill in current input state from the stored replay data based upon the current time in that replay
        /// </summary>
        /// <param name="time"></param>
        public void setPlaybackTime(float time)
        {
            // Times below 0.1 are read as 0.1.
            time = Math.Max(time, 0.1f);
            IEnumerator<KeyValuePair<float, ControllerKeyframe>> start = _Keyframes.GetEnumerator();
            IEnumerator<KeyValuePair<float, ControllerKeyframe>> end = _Keyframes.GetEnumerator();
            float startTime = -1.0f;
            float endTime = -1.0f;
            // end stops at the first key not before time. start trails one step behind, so it ends
            // on the last key before time.
            while (end.MoveNext())
                if (time > end.Current.Key)
                {
                    start.MoveNext();
                    startTime = start.Current.Key;
                    continue;
                }
                else
                {
                    endTime = end.Current.Key;
                    break;
                }
            // No key lies before time, so start takes the first key. With endTime equal to it,
            // amount is 0 and the first keyframe is used as is.
            if (startTime == -1.0f)
            {
                start.MoveNext();
                startTime = start.Current.Key;
            }
            // Example: keys 1.0 (LS 0) and 2.0 (LS 1) at time 1.25 give amount 0.25 and LS 0.25.
            // Past the last key, endTime stays -1, amount is 0 and the last keyframe holds.
            float amount = (endTime - startTime > 0.0f) ? (time - startTime) / (endTime - startTime) : 0.0f;
            _LS = start.Current.Value.LS + (end.Current.Value.LS - start.Current.Value.LS) * amount;
            _RS = start.Current.Value.RS + (end.Current.Value.RS - start.Current.Value.RS) * amount;
            // The trigger is not blended; it takes the earlier keyframe's state.
            _Triggers = (start.Current.Value.TriggerOn == 1);
        }

        public void saveReplay(BinaryWriter writer)
        {
            // Format is the int type tag, int count, then per keyframe float time, float LS, float RS
            // and one byte, 13 bytes each. loadReplay must read in the same order.
            writer.Write((int)ReplayObjectType.Controller);
            writer.Write(_Keyframes.Count);
            foreach (KeyValuePair<float, ControllerKeyframe> kvp in _Keyframes)
            {
                writer.Write(kvp.Key);
                writer.Write(kvp.Value.LS);
                writer.Write(kvp.Value.RS);
                writer.Write(kvp.Value.TriggerOn);
            }
        }
        public bool loadReplay(BinaryReader reader, ref float lastKey)
        {
            int objTypeFound = reader.ReadInt32();
            // Returns before clearing, so the current keyframes survive a type mismatch, though
            // the type int has already been read from the stream.
            if (objTypeFound != (int)ReplayObjectType.Controller)
                return false;
            int count = reader.ReadInt32();
            clearKeyframes();
            for (int i = 0; i < count; ++i)
            {
                float time = reader.ReadSingle();
                ControllerKeyframe kf = new ControllerKeyframe();
                kf.LS = reader.ReadSingle();
                kf.RS = reader.ReadSingle();
                kf.TriggerOn = reader.ReadByte();
                _Keyframes[time] = kf;
                // lastKey only grows, so a larger value passed in by the caller is kept.
                lastKey = Math.Max(lastKey, time);
            }
            return true;
        }
    }
}
