// Stand-in for a real Xbox 360 pad: plays a script of timed pad changes on a VirtualPad.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Snowboarder.Stubs
{
    /// <summary>
    /// Plays a plain-text script, one change a line: a time in seconds of game time from the
    /// start, a control (as in Input360.xml) and a value, e.g. "2.5 A 1". A line "12.0 EXIT" ends
    /// the script there. Empty lines and lines starting with # are skipped. The game is told to
    /// exit when the script has ended.
    /// </summary>
    public class ScriptPlayer : GameComponent
    {
        struct Change
        {
            public double Time;
            public string Control;
            public float Value;
        }

        VirtualPad _Pad;
        List<Change> _Changes = new List<Change>();
        int _Next;

        public ScriptPlayer(Game game, VirtualPad pad, string script)
            : base(game)
        {
            _Pad = pad;
            // Before the game's input dispatcher (update order 0) reads the pad.
            UpdateOrder = -1;

            foreach (string line in script.Split('\n'))
            {
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0 || parts[0].StartsWith("#"))
                    continue;

                Change c;
                c.Control = parts.Length > 1 ? parts[1] : "";
                c.Value = 0;
                bool exit = c.Control == "EXIT";
                if (parts.Length != (exit ? 2 : 3)
                    || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out c.Time)
                    || (!exit && !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out c.Value))
                    || (!exit && Array.IndexOf(VirtualPad.Buttons, c.Control) < 0 && Array.IndexOf(VirtualPad.Axes, c.Control) < 0))
                    throw new FormatException("Bad pad script line: " + line);
                _Changes.Add(c);
            }
            _Changes = _Changes.OrderBy(c => c.Time).ToList();
        }

        /// <summary>
        /// Applies the changes due by the given time, in order; true once the script has ended.
        /// A control changes at most once a call, so that a slow frame spanning both a press and
        /// its release still sees the press; the later changes wait for the next call.
        /// </summary>
        public bool Play(double seconds)
        {
            List<string> changed = new List<string>();
            while (_Next < _Changes.Count && _Changes[_Next].Time <= seconds && !changed.Contains(_Changes[_Next].Control))
            {
                Change c = _Changes[_Next++];
                changed.Add(c.Control);
                if (c.Control == "EXIT")
                    _Next = _Changes.Count;
                else
                    _Pad.Set(c.Control, c.Value);
            }
            return _Next == _Changes.Count;
        }

        public override void Update(GameTime gameTime)
        {
            if (Play(gameTime.TotalGameTime.TotalSeconds))
                Game.Exit();
        }
    }
}
