/*
 * Turns one game pad's buttons, triggers and sticks into named input values, using an XML mapping
 * file. The constructor loads each Input element's name and controller attribute into a table that
 * maps names to controls. Each updateState call polls the pad for every mapped control and
 * compares the reading with the caller's InputDispatcher.InputState. It returns only the names
 * whose value moved, writing the old value to LastState and the new one to CurrentState, so the
 * same state object must be passed in on every call.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Elnevo.Input
{
	class InputTranslator360 : InputTranslator
	{
		/// <summary>
		/// Identifies one physical control; buttons and D-pad directions read as 0 or 1, while
		/// sticks and triggers read as analog values.
		/// </summary>
		enum Pad360
		{
			A = 0,  
			B,      
			X,      
			Y,      
			LB,     
			LT,     
			RB,     
			RT,     
			START,  
			BACK,   
			D_UP,   
			D_DOWN, 
			D_LEFT, 
			D_RIGHT,
			LS_X,   
			LS_Y,   
			LS_CLICK,  
			RS_X,      
			RS_Y,      
			RS_CLICK,  
		}

		/// <summary>
		/// Cast straight to PlayerIndex when polling, so 0 selects the first pad and 3 the fourth.
		/// </summary>
		private int _Player;
		/// <summary>
		/// Keyed by the input name from the file; several names may point at the same control.
		/// </summary>
		private Dictionary<string, Pad360> _InputMappings = new Dictionary<string,Pad360>();

		public InputTranslator360(string configFile, int player)
			:base(configFile)
        {
			_Player = player;

			XmlDocument doc = new XmlDocument();
			doc.Load(configFile);
			XmlElement root = doc.DocumentElement;

			// Only the root element's name is checked; Input elements are then collected from
			// anywhere beneath it.
			if (root.Name != "InputConfig")
				throw new Exception("configFile is not an InputConfig file!");

			foreach (XmlElement rootElem in root.GetElementsByTagName("Input"))
			{
				string inputName = rootElem.GetAttribute("name");
				string controller = rootElem.GetAttribute("controller");

				// A missing or unrecognized controller attribute maps to A instead of raising an
				// error.
				Pad360 pad360 = _stringToPad360(controller);
				// Dictionary.Add throws on a repeated key, so two Input elements sharing a name
				// abort construction.
				_InputMappings.Add(inputName, pad360);
			}
        }

		public override List<string> updateState(GameTime time, ref InputDispatcher.InputState state)
		{
			List<string> changed = new List<string>();

			foreach (KeyValuePair<string, Pad360> kvp in _InputMappings)
			{
				// A name never seen before counts as 0, so a control resting at 0 on its first
				// poll is not reported and gets no CurrentState entry until it first moves.
				float oldVal = 0.0f;
				if (state.CurrentState.ContainsKey(kvp.Key))
					oldVal = state.CurrentState[kvp.Key];

				float newVal = _getInputVal(kvp.Value, (PlayerIndex)_Player);

				// The comparison is exact, and with no dead zone any slight stick drift is
				// reported as a change.
				if (oldVal != newVal)
				{
					changed.Add(kvp.Key);
					state.LastState[kvp.Key] = oldVal;
					state.CurrentState[kvp.Key] = newVal;
				}
			}

			return changed;
		}

		#region Utility Functions

		private Pad360 _stringToPad360(string ctl)
		{
			switch (ctl)
			{
				case "A": return Pad360.A;
				case "B": return Pad360.B;
				case "X": return Pad360.X;
				case "Y": return Pad360.Y;
				case "LB": return Pad360.LB;
				case "LT": return Pad360.LT;
				case "RB": return Pad360.RB;
				case "RT": return Pad360.RT;
				case "D_UP": return Pad360.D_UP;
				case "D_DOWN": return Pad360.D_DOWN;
				case "D_LEFT": return Pad360.D_LEFT;
				case "D_RIGHT": return Pad360.D_RIGHT;
				case "START": return Pad360.START;
				case "BACK": return Pad360.BACK;
				case "LS_X": return Pad360.LS_X;
				case "LS_Y": return Pad360.LS_Y;
				case "LS_CLICK": return Pad360.LS_CLICK;
				case "RS_X": return Pad360.RS_X;
				case "RS_Y": return Pad360.RS_Y;
				case "RS_CLICK": return Pad360.RS_CLICK;
			}
			return Pad360.A;
		}

		private float _getInputVal(Pad360 p, PlayerIndex pi)
		{
			// GamePadDeadZone.None gives raw readings, with stick axes in [-1, 1] and triggers in
			// [0, 1]; the pad is polled again on every call, so once per mapping per update.
			GamePadState state = GamePad.GetState(pi, GamePadDeadZone.None);

			switch (p)
			{
				case Pad360.A:
					return (state.Buttons.A == ButtonState.Pressed) ? 1.0f : 0.0f;
				case Pad360.B:
					return (state.Buttons.B == ButtonState.Pressed) ? 1.0f : 0.0f;
				case Pad360.X:
					return (state.Buttons.X == ButtonState.Pressed) ? 1.0f : 0.0f;
				case Pad360.Y:
					return (state.Buttons.Y == ButtonState.Pressed) ? 1.0f : 0.0f;
				case Pad360.LB:
					return (state.Buttons.LeftShoulder == ButtonState.Pressed) ? 1.0f : 0.0f;
				case Pad360.RB:
					return (state.Buttons.RightShoulder == ButtonState.Pressed) ? 1.0f : 0.0f;
				case Pad360.START:
					return (state.Buttons.Start == ButtonState.Pressed) ? 1.0f : 0.0f;
				case Pad360.BACK:
					return (state.Buttons.Back == ButtonState.Pressed) ? 1.0f : 0.0f;
				case Pad360.D_UP:
					return (state.DPad.Up == ButtonState.Pressed) ? 1.0f : 0.0f;
				case Pad360.D_DOWN:
					return (state.DPad.Down == ButtonState.Pressed) ? 1.0f : 0.0f;
				case Pad360.D_LEFT:
					return (state.DPad.Left == ButtonState.Pressed) ? 1.0f : 0.0f;
				case Pad360.D_RIGHT:
					return (state.DPad.Right == ButtonState.Pressed) ? 1.0f : 0.0f;
				case Pad360.LS_CLICK:
					return (state.Buttons.LeftStick == ButtonState.Pressed) ? 1.0f : 0.0f;
				case Pad360.RS_CLICK:
					return (state.Buttons.RightStick == ButtonState.Pressed) ? 1.0f : 0.0f;
				case Pad360.LS_X:
					return state.ThumbSticks.Left.X;
				case Pad360.LS_Y:
					return state.ThumbSticks.Left.Y;
				case Pad360.RS_X:
					return state.ThumbSticks.Right.X;
				case Pad360.RS_Y:
					return state.ThumbSticks.Right.Y;
				case Pad360.LT:
					return state.Triggers.Left;
				case Pad360.RT:
					return state.Triggers.Right;
			}

			// Reached only for values outside the enum's named members, since each of the 20 has a
			// case above.
			return 0.0f;
		}

		#endregion
	}
}
