/*
 * A modal prompt registered as a game service. show stores a message, up to four button labels and
 * a callback, then makes the component visible and enabled. Input broadcasts drive it from there.
 * On a press edge, the first button whose input name matches and whose label is non-null hides the
 * box and passes its index to the action.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Elnevo.Messaging;
using Elnevo.Input;

namespace Elnevo.UI
{
	public class MessageBox : DrawableGameComponent, IMessageBoxService
	{
		protected string _Message;
		protected MessageBoxAction _Action;

		protected string[] _ButtonMessages = new string[4];

		protected string[] _ButtonPrompts = new string[]{"А", "ß", "Х", "Ү"};
		protected string[] _ButtonNames = new string[]{"OK", "CANCEL", "X", "Y"};

		/// <summary>
		/// Registration happens in the constructor, so the box receives input broadcasts from
		/// creation. messageRx ignores them until show enables it.
		/// </summary>
		public MessageBox(Game game) :
			base(game)
		{
			game.Services.AddService(typeof(IMessageBoxService), this);
			BroadcastManager.registerReceiver(this, (int)MessageCategories.Input, messageRx);
		}

		public override void Initialize()
		{
			base.Initialize();
			Visible = false;
			Enabled = false;
		}

		protected override void LoadContent()
		{
			base.LoadContent();
		}

		public override void Update(GameTime gameTime)
		{
			base.Update(gameTime);
		}

		public override void Draw(GameTime gameTime)
		{
			base.Draw(gameTime);
		}

		/// <summary>
		/// Passing null for a button's label disables that button, because messageRx skips null
		/// entries.
		/// </summary>
		public virtual void show(string message, string Abuttonprompt
			, string Bbuttonprompt, string Xbuttonprompt, string Ybuttonprompt, MessageBoxAction action)
		{
			_Message = message;
			_ButtonMessages[0] = Abuttonprompt;
			_ButtonMessages[1] = Bbuttonprompt;
			_ButtonMessages[2] = Xbuttonprompt;
			_ButtonMessages[3] = Ybuttonprompt;
			_Action = action;
			Visible = true;
			Enabled = true;
		}

		public virtual void hide()
		{
			Visible = false;
			Enabled = false;
		}

        public bool messageRx(Elnevo.Messaging.Message m)
		{
			if (!Enabled)
				return false;
			if (!Visible)
				return false;

			if (m.MessageType == (int)MessageTypes.Input)
			{
				InputDispatcher.InputMessage im = (InputDispatcher.InputMessage)m;
				// Only the press edge counts: the previous value must be false and the current
				// value true. A held button fires once.
				if (!im.OldValueBool && im.ValueBool)
				{
					for (int i = 0; i < _ButtonMessages.Length; ++i)
					{
						if (im.Name == _ButtonNames[i] && _ButtonMessages[i] != null)
						{
							// Hiding happens before the action runs, so an action that calls show
							// again leaves the new box open.
							hide();

							if (_Action != null)
							{
								_Action(i);
							}

							// Returning true marks the input message as consumed.
							return true;
						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Indices outside 0 to 3 are ignored silently.
		/// </summary>
		public void setButtonPromptLetter(int index, string prompt)
		{
			if (index >= 0 && index <= 3)
				_ButtonPrompts[index] = prompt;
		}
		public void setButtonName(int index, string name)
		{
			if (index >= 0 && index <= 3)
				_ButtonNames[index] = name;
		}
	}
}
