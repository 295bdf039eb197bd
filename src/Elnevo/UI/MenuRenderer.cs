/*
 * Base game component that turns keyboard and broadcast input into navigation through a Menu tree.
 * Update polls the keyboard as player 0 and fires auto-repeats for held directions. messageRx
 * takes pad and stick broadcasts and starts or stops those repeats. Both paths end in handleInput.
 * It offers each press to the highlighted child's trigger method first, and only when that returns
 * false does it move the highlight or go down or up the tree. mSelectedMenu and mHilightedMenu are
 * shared with subclasses that draw, and MyMenu must be set before any input arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;

using Elnevo;
using Elnevo.Input;
using Elnevo.Messaging;

namespace Elnevo.UI
{
    /// <summary>
    /// Class for rendering menus onscreen. Derivative classes should handle drawing a menu.
    /// </summary>
    public class MenuRenderer : DrawableGameComponent, IDisposable
    {
        /// <summary>
        /// Pairs a player index with a direction. The index, 0 to 3, selects a slot in each
        /// four-slot array below.
        /// </summary>
        public struct NavigationPress
        {
            public int player;
            public Menu.Navigation nav;
            public NavigationPress(int p, Menu.Navigation n)
            {
                player = p;
                nav = n;
            }
        }

        protected InputDispatcher mDispatcher;
        protected GraphicsDevice mGraphics;

        protected Menu mMenu;
        protected Menu mSelectedMenu;
        protected int mHilightedMenu;
        /// <summary>
        /// Per menu, the highlight last set by Up or Down there. It is restored when OK or Right
        /// enters that menu, or when Cancel or Left returns to it.
        /// </summary>
        protected Dictionary<Menu, int> mHilightMemory;

        /// <summary>
        /// The previous keyboard snapshot, so a held key counts only on the frame it goes down.
        /// </summary>
        protected KeyboardState mOldKeys = new KeyboardState();

        /// <summary>
        /// Per-player repeat state. A held direction acts once at once, again after
        /// mPadInitialRepeat (0.40 s), then every mPadRepeat (0.075 s). Update checks only once per
        /// frame, so each repeat fires on the first frame that reaches its time.
        /// </summary>
        protected float[] mPadRepeatTimer = new float[4];
        protected float mPadInitialRepeat = 0.40f;
        protected float mPadRepeat = 0.075f;
        protected bool[] mPadRepeating = new bool[4];
        protected Menu.Navigation[] mPadRepeatNav = new Menu.Navigation[4] { 
            Menu.Navigation.Cancel, Menu.Navigation.Cancel, Menu.Navigation.Cancel, Menu.Navigation.Cancel };

        /// <summary>
        /// Every player starts with control, and handleInput drops presses from players whose flag
        /// is false.
        /// </summary>
        protected bool[] mPlayerControl = new bool[4] { true, true, true, true };

        protected bool mAllowAnalog = true;

        public MenuRenderer(Game game, GraphicsDevice graphics, InputDispatcher dispatch)
            : base(game)
        {
            mDispatcher = dispatch;
            mGraphics = graphics;
            // Joining Components makes the game call Update and Draw without further setup.
            game.Components.Add(this);

            mHilightMemory = new Dictionary<Menu, int>();

            // Input arrives as broadcasts on channel 16 through messageRx; Dispose removes the
            // receiver.
            BroadcastManager.registerReceiver(this, (int)MessageCategories.Input, messageRx);
        }

        public override void Initialize()
        {
            base.Initialize();
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            NavigationPress np = new NavigationPress();
            // getKeypress overwrites k only when it finds a newly pressed key.
            Keys k = Keys.Zoom;
            if (getInput(ref np, ref k, gameTime))
            {
                handleInput(np);
            }

            // Repeats run after the new press is handled, and idle players keep a zero timer.
            for (int i = 0; i < 4; i++)
            {
                if (mPadRepeating[i])
                {
                    // Wall-clock time is used, so the repeat speed follows real seconds rather
                    // than game time.
                    mPadRepeatTimer[i] -= (float)gameTime.ElapsedRealTime.TotalSeconds;
                    if (mPadRepeatTimer[i] <= 0)
                    {
                        handleInput(new NavigationPress(i, mPadRepeatNav[i]));
                        mPadRepeatTimer[i] = mPadRepeat;
                    }
                }
                else
                    mPadRepeatTimer[i] = 0;
            }
        }

        private void handleInput(NavigationPress np)
        {
            // A press from a player without control changes nothing, repeats included.
            if (!mPlayerControl[np.player])
                return;

            if (np.nav == Menu.Navigation.Up)
            {
                // The highlighted child may consume the press itself, for example to step inside
                // its own list.
                Menu m = mSelectedMenu.getChildAt(mHilightedMenu);

                //First, try to move within a list
                if (!m.triggerUp(np.player))
                {
                    // The highlight stops at the first child and does not wrap.
                    mHilightedMenu = Math.Max(mHilightedMenu - 1, 0);
                    mHilightMemory[mSelectedMenu] = mHilightedMenu;
                }
                // The list has no more items, move normally                
                
            }
            if (np.nav == Menu.Navigation.Down)
            {
                Menu m = mSelectedMenu.getChildAt(mHilightedMenu);

                //First, try to move within a list
                if (!m.triggerDown(np.player))
                {
                    // The highlight stops at the last child and does not wrap.
                    mHilightedMenu = Math.Min(mHilightedMenu + 1, mSelectedMenu.ChildCount - 1);
                    mHilightMemory[mSelectedMenu] = mHilightedMenu;
                }
                // The list has no more items, move normally                
                
            }
            if (np.nav == Menu.Navigation.OK)
            {
                // OK enters the highlighted child only if it has children. A leaf that does not
                // handle OK changes nothing.
                Menu m = mSelectedMenu.getChildAt(mHilightedMenu);

                // Try to do what an OK button press should do
                if (!m.triggerOK(np.player))    // if it cannot itself, do menu things.
                {
                    // Allow for dead ends
                    if (m.ChildCount > 0)
                    {
                        mSelectedMenu = m;
                        if (mHilightMemory.ContainsKey(mSelectedMenu))
                        {
                            mHilightedMenu = mHilightMemory[mSelectedMenu];
                        }
                        else
                            mHilightedMenu = 0;
                    }
                }
            }
            if (np.nav == Menu.Navigation.Cancel)
            {
                Menu m = mSelectedMenu.getChildAt(mHilightedMenu);

                if (!m.triggerCancel(np.player))
                {
                    // At the root there is no parent, so Cancel does nothing there.
                    if (mSelectedMenu.ParentMenu != null)
                    {
                        mSelectedMenu = mSelectedMenu.ParentMenu;
                        
                        if (mHilightMemory.ContainsKey(mSelectedMenu))
                        {
                            mHilightedMenu = mHilightMemory[mSelectedMenu];
                        }
                        else
                            mHilightedMenu = 0;
                    }
                }
            }
            // Left, when the child does not consume it, goes back up the same way as Cancel.
            if (np.nav == Menu.Navigation.Left)
            {
                Menu m = mSelectedMenu.getChildAt(mHilightedMenu);
                if (!m.triggerLeft(np.player))
                {
                    //first try triggering the left thing.
                    // then cancel as if a 'Cancel' was pressed.
                    if (mSelectedMenu.ParentMenu != null)
                    {
                        mSelectedMenu = mSelectedMenu.ParentMenu;

                        if (mHilightMemory.ContainsKey(mSelectedMenu))
                        {
                            mHilightedMenu = mHilightMemory[mSelectedMenu];
                        }
                        else
                            mHilightedMenu = 0;
                    }
                }
            }
            // Right, when the child does not consume it, goes down the same way as OK.
            if (np.nav == Menu.Navigation.Right)
            {
                Menu m = mSelectedMenu.getChildAt(mHilightedMenu);
                if (!m.triggerRight(np.player))
                {
                    if (m.ChildCount > 0)
                    {
                        mSelectedMenu = m;
                        if (mHilightMemory.ContainsKey(mSelectedMenu))
                        {
                            mHilightedMenu = mHilightMemory[mSelectedMenu];
                        }
                        else
                            mHilightedMenu = 0;
                    }
                }
            }
        }

        /// <summary>
        /// For messing around with debug menus.
        /// </summary>
        /// <param name="nav"></param>
        /// <param name="k"></param>
        /// <param name="gameTime"></param>
        /// <returns></returns>
        private bool getInput(ref NavigationPress nav, ref Keys k, GameTime gameTime)
        {
            // Keyboard input is always player 0, and only the arrows, Enter and Escape map to a
            // navigation. Any other key returns false.
            if (getKeypress(ref k))
            {
                nav.player = 0;
                if (k == Keys.Up)
                {
                    nav.nav = Menu.Navigation.Up;

                    return true;
                }
                else
                    if (k == Keys.Down)
                    {
                        nav.nav = Menu.Navigation.Down;
                        return true;
                    }
                    else
                        if (k == Keys.Left)
                        {
                            nav.nav = Menu.Navigation.Left;
                            return true;
                        }
                        else
                            if (k == Keys.Right)
                            {
                                nav.nav = Menu.Navigation.Right;
                                return true;
                            }
                            else
                                if (k == Keys.Enter)
                                {
                                    nav.nav = Menu.Navigation.OK;
                                    return true;
                                }
                                else
                                    if (k == Keys.Escape)
                                    {
                                        nav.nav = Menu.Navigation.Cancel;
                                        return true;
                                    }
            }

            return false;
        }

        private bool getKeypress(ref Keys k)
        {
            KeyboardState states = Keyboard.GetState();
            // Keys are scanned from 0 up to, but not including, Keys.Zoom, and the lowest newly
            // pressed one wins. The snapshot is saved whether or not a key is found. A second key
            // pressed on the same frame is therefore never reported, because the next frame
            // already counts it as down.
            for (int i = 0; i < (int)Keys.Zoom; i++)
            {
                Keys tk = (Keys)i;
                if (states.IsKeyDown(tk) && !mOldKeys.IsKeyDown(tk))
                {
                    k = tk;
                    mOldKeys = states;
                    return true;
                }
            }

            mOldKeys = states;
            return false;
        }

        private bool messageRx(Message msg)
        {
            // A disabled renderer ignores input but stays registered.
            if (!Enabled)
                return false;

            if (msg.MessageType == (int)MessageTypes.Input)
            {
                // Input-type messages are cast straight to InputMessage.
                Elnevo.Input.InputDispatcher.InputMessage m = (InputDispatcher.InputMessage)msg;
                int player = m.Player;

                //this is an input function (up/down/left/right/ok/cancel)
                if (m.Name == "UP" || m.Name == "DOWN" || m.Name == "LEFT" || m.Name == "RIGHT")
                {
                    // Repeating things
                    Menu.Navigation n = Menu.Navigation.Up;
                    if (m.Name == "DOWN") n = Menu.Navigation.Down;
                    else if (m.Name == "LEFT") n = Menu.Navigation.Left;
                    else if (m.Name == "RIGHT") n = Menu.Navigation.Right;

                    // Press starts the repeat with the initial delay and acts at once; release
                    // stops only that player's repeat.
                    if (m.ValueBool)
                    {
                        mPadRepeating[player] = true;
                        mPadRepeatNav[player] = n;
                        mPadRepeatTimer[player] = mPadInitialRepeat;

                        handleInput(new NavigationPress(player, n));
                    }
                    else
                    {
                        mPadRepeating[player] = false;
                    }
                }
                else
                {
                    if (m.Name == "OK" || m.Name == "CANCEL")
                    {
                        // One-shot things
                        if (m.ValueBool)
                        {
                            // A confirm or cancel ends that player's held direction before it
                            // acts, so no repeat carries over into the menu it opens.
                            mPadRepeating[player] = false;
                            handleInput(new NavigationPress(player, (m.Name == "OK") ? Menu.Navigation.OK : Menu.Navigation.Cancel));
                        }
                    } 
                    else if (m.Name == "A1_X" || m.Name == "A1_Y")
                    {
                        // A stick direction counts only when it crosses the 0.8 threshold, going
                        // from below it to above it, so resting past the threshold does not fire
                        // again. With mAllowAnalog off the stick never starts a move.
                        if (mAllowAnalog && Math.Abs(m.ValueFloat) >= 0.8f && Math.Abs(m.OldValueFloat) < 0.8f)
                        {
                            // One shot
                            Menu.Navigation n = Menu.Navigation.Left;
                            // Positive Y maps to Up and positive X maps to Right.
                            if (m.Name == "A1_Y")
                                n = (m.ValueFloat > 0 ? Menu.Navigation.Up : Menu.Navigation.Down);
                            else
                                n = (m.ValueFloat > 0 ? Menu.Navigation.Right : Menu.Navigation.Left);


                            // Start repeating things
                            mPadRepeating[player] = true;
                            mPadRepeatNav[player] = n;
                            mPadRepeatTimer[player] = mPadInitialRepeat;

                            handleInput(new NavigationPress(player, n));
                        }
                        else if (Math.Abs(m.ValueFloat) < 0.8f && Math.Abs(m.OldValueFloat) >= 0.8f)
                        {
                            // Falling back below 0.8 ends the repeat the crossing started.
                            mPadRepeating[player] = false;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Enables and disables players from controlling the menu.
        /// </summary>
        /// <param name="player"></param>
        /// <param name="enabled"></param>
        public void setPlayerControl(PlayerIndex player, bool enabled)
        {
            // Assumes player enum 0-based, can be casted
            int i = (int)player;
            // PlayerIndex values 0 to 3 map directly onto the four-slot array. handleInput drops
            // every press and repeat from a disabled player.
            mPlayerControl[i] = enabled;
        }

        /// <summary>
        /// Reads the flag that setPlayerControl sets, for PlayerIndex values 0 to 3.
        /// </summary>
        public bool getPlayerControl(PlayerIndex player)
        {
            int i = (int)player;
            return mPlayerControl[i];
        }

        /// <summary>
        /// Setting a new root gives it focus with child 0 highlighted. Entries already in
        /// mHilightMemory are kept.
        /// </summary>
        public Menu MyMenu
        {
            set
            {
                mMenu = value;
                mSelectedMenu = value;
                mHilightedMenu = 0;
            }
            get { return mMenu; }
        }

        /// <summary>
        /// Gets the currently selected menu.
        /// </summary>
        public Menu CurrentSelection { get { return mSelectedMenu.getChildAt(mHilightedMenu); } }

        public bool AllowAnalog { get { return mAllowAnalog; } set { mAllowAnalog = value; } }

        /// <summary>
        /// Stops every player's repeat, and the next Update sets their timers to zero.
        /// </summary>
        public void resetRepeat()
        {
            for (int i = 0; i < 4; i++)
            {
                mPadRepeating[i] = false;
            }
        }

        #region IDisposable Members

        protected override void Dispose(bool disposing)
        {
            // The receiver is removed first, so input stops reaching a component that is being
            // disposed.
            BroadcastManager.removeReceiver(this);
            base.Dispose(disposing);
        }
        #endregion
    }
}
