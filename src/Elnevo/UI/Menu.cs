/*
 * Builds a tree of menu items that react to six navigation inputs (up, down, left, right, OK and
 * cancel) for a given player. A caller sends each input to an item through its trigger method. The
 * item may change its own state and then runs the handlers registered for that input with
 * addEvent, passing itself, the input and the player. Subclasses add a toggle, typed or
 * on-screen-keyboard text, and a clamped number and time span with cancel-to-revert editing. Color
 * and Vector3 editors own three number children whose handlers rebuild the parent value and
 * forward the input to the parent's own handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Elnevo.UI
{
    public class Menu
    {
        public enum Navigation
        {
            Up,
            Down,
            Left,
            Right,
            OK,
            Cancel
        }
        /// <summary>
        /// Handler signature: the menu that received the input, which input it was, and the player
        /// index passed to the trigger call.
        /// </summary>
        public delegate void MenuEvent(Menu m, Navigation nav, int player);

        protected Menu mParent;
        /// <summary>
        /// Set by Menu_Color to track its current color; the base class only stores these two
        /// fields.
        /// </summary>
        protected Color mCustomColor = Color.Black;
        protected bool mHasCustomColor = false;
        protected int mPixelWidth, mPixelHeight;
        /// <summary>
        /// -1 marks a menu built without an id, so findMenu(-1) matches the first such descendant.
        /// </summary>
        protected int mID = -1;
        protected string mName = "";
        protected string mTooltip = "";
        protected List<Menu> mChildren = new List<Menu>();

        /// <summary>
        /// Holds one combined delegate per input; addEvent chains further handlers onto it.
        /// </summary>
        protected Dictionary<Navigation, MenuEvent> mMenuEvents = new Dictionary<Navigation, MenuEvent>();

        public Menu( string name )
        {
            mName = name;
        }
        public Menu(string name, int id)
        {
            mName = name;
            mID = id;
        }
        /// <summary>
        /// The parent's addChild appends this menu to its children and also sets ParentMenu, so the
        /// menu is reachable from the parent as soon as construction ends.
        /// </summary>
        public Menu(string name, Menu parent)
        {
            mName = name;
            mParent = parent;
            mParent.addChild(this);
        }
        public Menu(string name, Menu parent, int id)
        {
            mName = name;
            mParent = parent;
            mID = id;
            mParent.addChild(this);
        }

        /// <summary>
        /// A second handler for the same input is chained with delegate +, so all of them run in
        /// the order added. Adding the same handler twice makes it run twice.
        /// </summary>
        public void addEvent(MenuEvent e, Navigation nav)
        {
            if (mMenuEvents.ContainsKey(nav))
            {
                mMenuEvents[nav] = mMenuEvents[nav] + e;
            }
            else
            {
                mMenuEvents[nav] = new MenuEvent(e);
            }
        }

        /// <summary>
        /// Runs the OK handlers, if any, and returns false whether or not they ran, while
        /// subclasses return true from some inputs they act on. The other five trigger methods
        /// follow the same pattern.
        /// </summary>
        public virtual bool triggerOK(int player)
        {
            if (mMenuEvents.ContainsKey(Navigation.OK))
            {
                mMenuEvents[Navigation.OK](this, Navigation.OK, player);
            }
            return false;
        }
        public virtual bool triggerCancel(int player)
        {
            if (mMenuEvents.ContainsKey(Navigation.Cancel))
            {
                mMenuEvents[Navigation.Cancel](this, Navigation.Cancel, player);
            }
            return false;
        }
        public virtual bool triggerRight(int player)
        {
            if (mMenuEvents.ContainsKey(Navigation.Right))
            {
                mMenuEvents[Navigation.Right](this, Navigation.Right, player);
            }
            return false;
        }
        public virtual bool triggerLeft(int player)
        {
            if (mMenuEvents.ContainsKey(Navigation.Left))
            {
                mMenuEvents[Navigation.Left](this, Navigation.Left, player);
            }
            return false;
        }
        public virtual bool triggerUp(int player)
        {
            if (mMenuEvents.ContainsKey(Navigation.Up))
            {
                mMenuEvents[Navigation.Up](this, Navigation.Up, player);
            }
            return false;
        }
        public virtual bool triggerDown(int player)
        {
            if (mMenuEvents.ContainsKey(Navigation.Down))
            {
                mMenuEvents[Navigation.Down](this, Navigation.Down, player);
            }
            return false;
        }

        /// <summary>
        /// Ignores keys in the base class; Menu_TextInput overrides it to type characters.
        /// </summary>
        public virtual void injectKey(Keys k)
        {

        }

        /// <summary>
        /// Children keep insertion order, which is the index getChildAt uses, and a menu added
        /// twice appears twice.
        /// </summary>
        public virtual void addChild(Menu m)
        {
            mChildren.Add(m);
            m.ParentMenu = this;
        }
        /// <summary>
        /// Removes only the first occurrence and leaves the removed menu's ParentMenu unchanged.
        /// </summary>
        public virtual void removeChild(Menu m)
        {
            if (mChildren.Contains(m))
            {
                mChildren.Remove(m);
            }
        }
        public virtual void clearChildren()
        {
            mChildren.Clear();
        }
        /// <summary>
        /// Returns null instead of throwing for an index outside 0 to ChildCount-1.
        /// </summary>
        public Menu getChildAt(int index)
        {
            if (index < 0 || index >= mChildren.Count)
            {
                return null;
            }
            return mChildren[index];
        }

        public virtual string getDisplayText()
        {
            return mName;
        }

        /// <summary>
        /// Depth-first search of descendants only, not of this menu. Each child is tested and then
        /// its own subtree is searched before the next sibling, so with duplicate names the first
        /// in that order wins, and null means no match. Because the recursive call is virtual, a
        /// subclass override also applies inside subtrees.
        /// </summary>
        public virtual Menu findMenu(string name)
        {
            Menu m = null;
            for (int i = 0; i < mChildren.Count; i++)
            {
                if (mChildren[i].Name == name)
                {
                    return mChildren[i];
                }
                else
                {
                    m = mChildren[i].findMenu(name);
                    if (m != null) { 
                        return m; 
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the same depth-first order as the name search, matching on MenuID instead.
        /// </summary>
        public virtual Menu findMenu(int id)
        {
            Menu m = null;
            for (int i = 0; i < mChildren.Count; i++)
            {
                if (mChildren[i].MenuID == id)
                {
                    return mChildren[i];
                }
                else
                {
                    m = mChildren[i].findMenu(id);
                    if (m != null)
                    {
                        return m;
                    }
                }
            }
            return null;
        }


        #region Properties
        /// <summary>
        /// The base menu reports display sizing rather than pixel sizing; subclasses may override
        /// these four flags.
        /// </summary>
        public virtual bool UsePixelWidth
        {
            get { return false; }
        }
        public virtual bool UsePixelHeight
        {
            get { return false; }
        }
        public virtual bool UseDisplayWidth
        {
            get { return true;}
        }
        public virtual bool UseDisplayHeight
        {
            get { return true;  }
        }
        public string Name
        {
            get { return mName; }
            set { mName = value; }
        }
        public string Tooltip
        {
            get { return mTooltip; }
            set { mTooltip = value; }
        }
        public int MenuID
        {
            get { return mID; }
            set { mID = value; }
        }
        public int ChildCount
        {
            get { return mChildren.Count; }
        }

        public Menu ParentMenu
        {
            get { return mParent; }
            set { mParent = value; }
        }

        public bool HasCustomColor
        {
            get { return mHasCustomColor; }
            set { mHasCustomColor = value; }
        }
        public Color CustomColor
        {
            get { return mCustomColor; }
            set { mCustomColor = value; }
        }

        public int PixelWidth
        {
            get { return mPixelWidth; }
        }
        public int PixelHeight
        {
            get { return mPixelHeight; }
        }
        #endregion
    }

    /// <summary>
    /// An on/off item: OK flips the setting, and the text reads "name: ON" or "name: OFF".
    /// </summary>
    public class Menu_Bool : Menu
    {
        protected bool mBool = false;

        public Menu_Bool(string name) : base(name) { }
        public Menu_Bool(string name, bool onoff) : base(name)
        {
            mBool = onoff;
        }
        public Menu_Bool(string name, bool onoff, int id) : base(name, id) 
        {
            mBool = onoff;
        }
        public Menu_Bool(string name, bool onoff, Menu parent, int id) : base(name, parent, id) 
        {
            mBool = onoff;
        }

        public override bool triggerOK(int player)
        {
            // Flipped before the handlers run, so OK handlers already see the new Setting.
            mBool = !mBool;
            base.triggerOK(player);
            return true;
        }

        public override string getDisplayText()
        {
            string str = mName;
            if (mBool)
            {
                str = str + ": ON";
            }
            else
            {
                str = str + ": OFF";
            }
            return str;
        }

        #region Properties

        public bool Setting
        {
            get { return mBool; }
            set { mBool = value; }
        }
        #endregion
    }

    /// <summary>
    /// A text item filled either key by key through injectKey or, on OK, through the platform
    /// on-screen keyboard; its display text is "name: text".
    /// </summary>
    public class Menu_TextInput : Menu
    {
        protected string mText = "";
        protected string mDescription;
        /// <summary>
        /// This cap is applied by injectKey and the MaxLength setter, but assigning Text directly
        /// is not checked against it.
        /// </summary>
        protected int mMaxLength = 64;

        public Menu_TextInput(string name) : base(name) { }
        public Menu_TextInput(string name, string text) : base(name) 
        {
            mText = text;
        }
        public Menu_TextInput(string name, string text, int id) : base(name, id) 
        {
            mText = text;
        }
        public Menu_TextInput(string name, string text, Menu parent) : base(name, parent) 
        {
            mText = text;
        }
        public Menu_TextInput(string name, string text, Menu parent, int id) : base(name, parent, id) 
        {
            mText = text;
        }

        #region Properties
        public string Text
        {
            get { return mText; }
            set { mText = value; }
        }
        public int MaxLength
        {
            get { return mMaxLength; }
            // Lowering the cap cuts existing text at once, so "HELLO" with MaxLength 3 becomes
            // "HEL". The value must not be negative, since Substring then throws.
            set { 
                mMaxLength = value;
                if (mText.Length > mMaxLength)
                {
                    mText = mText.Substring(0, mMaxLength);
                }
            }
        }
        #endregion

        public override void injectKey(Keys k)
        {
            // Letters always append in upper case, since shift is not consulted, and digits come
            // from the top-row keys only, along with space, period and minus. Back deletes the
            // last character and does nothing on empty text; any other key is ignored.
            switch (k)
            {
                case Keys.A: { mText = mText + "A"; break; }
                case Keys.B: { mText = mText + "B"; break; }
                case Keys.C: { mText = mText + "C"; break; }
                case Keys.D: { mText = mText + "D"; break; }
                case Keys.E: { mText = mText + "E"; break; }
                case Keys.F: { mText = mText + "F"; break; }
                case Keys.G: { mText = mText + "G"; break; }
                case Keys.H: { mText = mText + "H"; break; }
                case Keys.I: { mText = mText + "I"; break; }
                case Keys.J: { mText = mText + "J"; break; }
                case Keys.K: { mText = mText + "K"; break; }
                case Keys.L: { mText = mText + "L"; break; }
                case Keys.M: { mText = mText + "M"; break; }
                case Keys.N: { mText = mText + "N"; break; }
                case Keys.O: { mText = mText + "O"; break; }
                case Keys.P: { mText = mText + "P"; break; }
                case Keys.Q: { mText = mText + "Q"; break; }
                case Keys.R: { mText = mText + "R"; break; }
                case Keys.S: { mText = mText + "S"; break; }
                case Keys.T: { mText = mText + "T"; break; }
                case Keys.U: { mText = mText + "U"; break; }
                case Keys.V: { mText = mText + "V"; break; }
                case Keys.W: { mText = mText + "W"; break; }
                case Keys.X: { mText = mText + "X"; break; }
                case Keys.Y: { mText = mText + "Y"; break; }
                case Keys.Z: { mText = mText + "Z"; break; }
                case Keys.Space: { mText = mText + " "; break; }
                case Keys.OemPeriod: { mText = mText + "."; break; }
                case Keys.OemMinus: { mText = mText + "-"; break; }
                case Keys.D0: { mText = mText + "0"; break; }
                case Keys.D1: { mText = mText + "1"; break; }
                case Keys.D2: { mText = mText + "2"; break; }
                case Keys.D3: { mText = mText + "3"; break; }
                case Keys.D4: { mText = mText + "4"; break; }
                case Keys.D5: { mText = mText + "5"; break; }
                case Keys.D6: { mText = mText + "6"; break; }
                case Keys.D7: { mText = mText + "7"; break; }
                case Keys.D8: { mText = mText + "8"; break; }
                case Keys.D9: { mText = mText + "9"; break; }
                case Keys.Back: { 
                    if (mText.Length > 0)
                    {
                        mText = mText.Substring(0, mText.Length - 1);
                    }
                    break;
                }
                default:break;
            }
            // Truncating after the append keeps the text at MaxLength, so at the cap a typed
            // character is added and then cut off again.
            if (mText.Length > mMaxLength)
            {
                mText = mText.Substring(0, mMaxLength);
            }
        }

        /// <summary>
        /// Opens the keyboard only when the Guide is not already showing, with the player number
        /// cast to PlayerIndex, the item name as title and the current text as the default. The
        /// call returns at once, so the OK handlers run by base.triggerOK still see the old text,
        /// and the new text arrives later in keyboardDone.
        /// </summary>
        public override bool triggerOK(int player)
        {
            if (!Guide.IsVisible)
            {
                Guide.BeginShowKeyboardInput((PlayerIndex)player, mName, mDescription, Text, keyboardDone, this);
            }
            return base.triggerOK(player);
        }

        /// <summary>
        /// Runs asynchronously when the keyboard closes, replacing the text without applying
        /// MaxLength. A cancelled keyboard returns null and keeps the old text.
        /// </summary>
        private void keyboardDone(IAsyncResult res)
        {
            mText = Guide.EndShowKeyboardInput(res) ?? mText;
        }

        public override string getDisplayText()
        {
            string str = mName + ": " + mText;
            return str;
        }

        #region Properties

        public string Description
        {
            get { return mDescription; }
            set { mDescription = value; }
        }


        #endregion
    }
    
    /// <summary>
    /// A numeric item stepped by Left and Right within Min to Max, by default 0 to 1 in steps of
    /// 0.1, and shown with two decimals.
    /// </summary>
    public class Menu_Value : Menu
    {
        private float mValue;
        private float mOldValue;
        private float mMin;
        private float mMax = 1;
        private float mStep = .1f;
        /// <summary>
        /// True from the first Left or Right until OK, Up or Down; while it is true, mOldValue
        /// holds the value from before that edit.
        /// </summary>
        private bool mEditing = false;

        public Menu_Value(string name) : base(name) { }
        public Menu_Value(string name, float value) : base(name) 
        {
            mValue = value;
        }
        public Menu_Value(string name, float value, int id) : base(name, id) 
        {
            mValue = value;
        }
        public Menu_Value(string name, float value, Menu parent) : base(name, parent) 
        {
            mValue = value;
        }
        public Menu_Value(string name, float value, Menu parent, int id) : base(name, parent, id) 
        {
            mValue = value;
        }

        /// <summary>
        /// Only the first step of an edit takes a snapshot, so Cancel goes back to where editing
        /// began rather than one step back. Clamping happens after the step, so 0.05 with step 0.1
        /// and Min 0 becomes 0, not -0.05. The value is updated before the Left handlers run.
        /// </summary>
        public override bool triggerLeft(int player)
        {
            if (!mEditing)
            {
                mEditing = true;
                mOldValue = mValue;
            }
            mValue = Math.Max(mMin, mValue - mStep);

            base.triggerLeft(player);
            return true;
        }
        public override bool triggerRight(int player)
        {
            if (!mEditing)
            {
                mEditing = true;
                mOldValue = mValue;
            }
            // Example: 0.95 plus 0.1 would be 1.05, which is clamped to the default Max of 1.
            mValue = Math.Min(mMax, mValue + mStep);

            base.triggerRight(player);
            return true;
        }
        public override bool triggerOK(int player)
        {
            if (mEditing)
            {
                mEditing = false;
            }
            base.triggerOK(player);
            return true;
        }
        /// <summary>
        /// Restores the snapshot before the Cancel handlers run but leaves mEditing set, so a
        /// further Left or Right keeps the same snapshot and a later Cancel rolls back to it again.
        /// Returns false, unlike Left, Right and OK.
        /// </summary>
        public override bool triggerCancel(int player)
        {
            if (mEditing)
            {
                mValue = mOldValue;
            }
            base.triggerCancel(player);
            return false;
        }
        /// <summary>
        /// Moving off the item ends the edit and keeps the current value; Up does the same.
        /// </summary>
        public override bool triggerDown(int player)
        {
            if (mEditing)
            {
                mEditing = false;
            }
            base.triggerDown(player);
            return false;
        }
        public override bool triggerUp(int player)
        {
            if (mEditing)
            {
                mEditing = false;
            }
            base.triggerUp(player);
            return false;
        }

        public override string getDisplayText()
        {
            string txt = mName + ": " + String.Format("{0:0.00}", mValue);
            return txt;
        }

        #region Properties
        /// <summary>
        /// Assigning Value, Min or Max does not clamp the value, which is only brought into range
        /// by the next Left or Right step.
        /// </summary>
        public float Value
        {
            get { return mValue; }
            set { mValue = value; }
        }
        public float Min
        {
            get { return mMin; }
            set { mMin = value; }
        }
        public float Max
        {
            get { return mMax; }
            set { mMax = value; }
        }
        public float Step
        {
            get { return mStep; }
            set { mStep = value; }
        }
        #endregion
    }
    
    /// <summary>
    /// Has the same edit-and-revert behaviour as Menu_Value but on a TimeSpan, by default from zero
    /// to five minutes in one-second steps, shown through MathHelpers.timeSpanToString.
    /// </summary>
    public class Menu_TimeSpan : Menu
    {
        private TimeSpan mSpan = new TimeSpan(0, 0, 0), mOldValue = new TimeSpan(0,0,0),
            mStep = new TimeSpan(0, 0, 1), mMin = new TimeSpan(0, 0, 0), mMax = new TimeSpan(0, 5, 0);
        private bool mEditing = false;

        public Menu_TimeSpan(string name) : base(name) { }
        public Menu_TimeSpan(string name, TimeSpan value) : base(name) 
        {
            mSpan = value;
        }
        public Menu_TimeSpan(string name, TimeSpan value, int id) : base(name, id) 
        {
            mSpan = value;
        }
        public Menu_TimeSpan(string name, TimeSpan value, Menu parent) : base(name, parent) 
        {
            mSpan = value;
        }
        public Menu_TimeSpan(string name, TimeSpan value, Menu parent, int id) : base(name, parent, id) 
        {
            mSpan = value;
        }

        public override bool triggerLeft(int player)
        {
            if (!mEditing)
            {
                mEditing = true;
                mOldValue = mSpan;
            }
            // The step is subtracted before the clamp, so 0.5 s minus 1 s gives -0.5 s, which is
            // then set to Min.
            mSpan -= mStep;
            if (mSpan < mMin)
            {
                mSpan = mMin;
            }
            base.triggerLeft(player);
            return true;
        }
        public override bool triggerRight(int player)
        {
            if (!mEditing)
            {
                mEditing = true;
                mOldValue = mSpan;
            }
            // Example: 4:59.5 plus one second gives 5:00.5, which is above the default Max of
            // 5:00, so it becomes 5:00.
            mSpan += mStep;
            if (mSpan > mMax)
            {
                mSpan = mMax;
            }
            base.triggerRight(player);
            return true;
        }
        public override bool triggerOK(int player)
        {
            if (mEditing)
            {
                mEditing = false;
            }
            base.triggerOK(player);
            return true;
        }
        /// <summary>
        /// As in Menu_Value, restores the snapshot without clearing mEditing.
        /// </summary>
        public override bool triggerCancel(int player)
        {
            if (mEditing)
            {
                mSpan = mOldValue;
            }
            base.triggerCancel(player);
            return false;
        }
        public override bool triggerDown(int player)
        {
            if (mEditing)
            {
                mEditing = false;
            }
            base.triggerDown(player);
            return false;
        }
        public override bool triggerUp(int player)
        {
            if (mEditing)
            {
                mEditing = false;
            }
            base.triggerUp(player);
            return false;
        }

        public override string getDisplayText()
        {
            string txt = mName + ": " + Elnevo.Utilities.MathHelpers.timeSpanToString(mSpan);
            return txt;
        }

        #region Properties
        public TimeSpan Value
        {
            get { return mSpan; }
            set { mSpan = value; }
        }
        public TimeSpan Min
        {
            get { return mMin; }
            set { mMin = value; }
        }
        public TimeSpan Max
        {
            get { return mMax; }
            set { mMax = value; }
        }
        public TimeSpan Step
        {
            get { return mStep; }
            set { mStep = value; }
        }
        #endregion
    }

    /// <summary>
    /// A color item with three Menu_Value children named R, G and B. They hold the channels as
    /// floats from 0 to 1 and step by 0.01, while the item itself shows the channels as bytes from
    /// 0 to 255.
    /// </summary>
    public class Menu_Color : Menu
    {
        protected Color mColor = Color.White;
        public Menu_Color(string name) : base(name) 
        {
            _createChildren();
        }
        public Menu_Color(string name, Color color)
            : base(name)
        {
            mColor = color;
            _createChildren();
        }
        public Menu_Color(string name, Color color, int id) : base(name, id) 
        {
            mColor = color;
            _createChildren();
        }
        public Menu_Color(string name, Color color, Menu parent) : base(name, parent) 
        {
            mColor = color;
            _createChildren();
        }
        public Menu_Color(string name, Color color, Menu parent, int id) : base(name, parent, id) 
        {
            mColor = color;
            _createChildren();
        }

        /// <summary>
        /// Passing this as the parent appends the three children in R, G, B order, and valChange
        /// reads them back by index 0, 1 and 2, so they must remain the first three children. Each
        /// child's Left, Right, OK and Cancel run valChange after the child has updated its own
        /// value. CustomColor is switched on here and kept equal to the color from then on.
        /// </summary>
        private void _createChildren()
        {
            Menu_Value mR = new Menu_Value("R", mColor.ToVector3().X, this);
            mR.Step = .01f;
            mR.addEvent(valChange, Navigation.Left);
            mR.addEvent(valChange, Navigation.Right);
            mR.addEvent(valChange, Navigation.OK);
            mR.addEvent(valChange, Navigation.Cancel);

            Menu_Value mG = new Menu_Value("G", mColor.ToVector3().Y, this);
            mG.Step = .01f;
            mG.addEvent(valChange, Navigation.Left);
            mG.addEvent(valChange, Navigation.Right);
            mG.addEvent(valChange, Navigation.OK);
            mG.addEvent(valChange, Navigation.Cancel);

            Menu_Value mB = new Menu_Value("B", mColor.ToVector3().Z, this);
            mB.Step = .01f;
            mB.addEvent(valChange, Navigation.Left);
            mB.addEvent(valChange, Navigation.Right);
            mB.addEvent(valChange, Navigation.OK);
            mB.addEvent(valChange, Navigation.Cancel);

            mHasCustomColor = true;
            mCustomColor = mColor;
        }

        public override string getDisplayText()
        {
            string str = mName + " [" + mColor.R + " " + mColor.G + " " + mColor.B + "]";
            return str;
        }

        /// <summary>
        /// Rebuilds the whole color from all three children rather than only the one that changed.
        /// It then runs this menu's own handlers for the same input, so code registered on the
        /// color item hears about channel edits. On Cancel the child has already restored its
        /// snapshot, so the color reverts too.
        /// </summary>
        public void valChange(Menu m, Navigation nav, int player)
        {
            Vector3 v = new Vector3(((Menu_Value)mChildren[0]).Value,
                ((Menu_Value)mChildren[1]).Value,
                ((Menu_Value)mChildren[2]).Value);

            mColor = new Color(v);
            mCustomColor = mColor;
            switch (nav)
            {
                case Navigation.OK: triggerOK(player); break;
                case Navigation.Cancel: triggerCancel(player); break;
                case Navigation.Left: triggerLeft(player); break;
                case Navigation.Right: triggerRight(player); break;
                default: triggerOK(player); break;
            }
        }

        /// <summary>
        /// Setting Color pushes the channels into the children so the next step starts from the new
        /// color, and it does not run any handlers.
        /// </summary>
        public Color Color
        {
            set
            {
                this.mColor = value;
                this.mCustomColor = value;
                ((Menu_Value)mChildren[0]).Value = mColor.ToVector3().X;
                ((Menu_Value)mChildren[1]).Value = mColor.ToVector3().Y;
                ((Menu_Value)mChildren[2]).Value = mColor.ToVector3().Z;
            }
            get { return mColor; }
        }
    }
    
    /// <summary>
    /// A vector item whose children X, Y and Z use the Menu_Value defaults, so each step is 0.1 and
    /// steps are clamped to 0 to 1 unless the children's Min and Max are changed, for example
    /// through getChildAt. A starting X of 5 stays 5 until stepped: Left then gives 4.9, and Right
    /// gives 1.
    /// </summary>
    public class Menu_Vector3 : Menu
    {
        protected Vector3 mVector = Vector3.Zero;
        public Menu_Vector3(string name) : base(name) 
        {
            _createChildren();
        }

        public Menu_Vector3(string name, Vector3 val)
            : base(name)
        {
            mVector = val;
            _createChildren();
        }
        public Menu_Vector3(string name, Vector3 val, int id) : base(name, id) 
        {
            mVector = val;
            _createChildren();
        }
        public Menu_Vector3(string name, Vector3 val, Menu parent) : base(name, parent) 
        {
            mVector = val;
            _createChildren();
        }
        public Menu_Vector3(string name, Vector3 val, Menu parent, int id) : base(name, parent, id) 
        {
            mVector = val;
            _createChildren();
        }

        private void _createChildren()
        {
            Menu_Value mX = new Menu_Value("X", mVector.X, this);
            mX.addEvent(valChange, Navigation.Left);
            mX.addEvent(valChange, Navigation.Right);
            mX.addEvent(valChange, Navigation.OK);
            mX.addEvent(valChange, Navigation.Cancel);

            Menu_Value mY = new Menu_Value("Y", mVector.Y, this);
            mY.addEvent(valChange, Navigation.Left);
            mY.addEvent(valChange, Navigation.Right);
            mY.addEvent(valChange, Navigation.OK);
            mY.addEvent(valChange, Navigation.Cancel);

            Menu_Value mZ = new Menu_Value("Z", mVector.Z, this);
            mZ.addEvent(valChange, Navigation.Left);
            mZ.addEvent(valChange, Navigation.Right);
            mZ.addEvent(valChange, Navigation.OK);
            mZ.addEvent(valChange, Navigation.Cancel);
        }

        /// <summary>
        /// Unlike Menu_Color, this copies only the component whose child Name matches, so renaming
        /// a child cuts it off from the vector. The input is then forwarded through base trigger
        /// calls, which run this menu's handlers. Up and Down are not registered on the children by
        /// _createChildren, so they do not reach here.
        /// </summary>
        public void valChange(Menu m, Navigation nav, int player)
        {
            switch (m.Name)
            {
                case "X": mVector.X = ((Menu_Value)m).Value; break;
                case "Y": mVector.Y = ((Menu_Value)m).Value; break;
                case "Z": mVector.Z = ((Menu_Value)m).Value; break;
                default: break;
            }

            switch (nav)
            {
                case Navigation.OK: base.triggerOK(player); break;
                case Navigation.Cancel: base.triggerCancel(player); break;
                case Navigation.Left: base.triggerLeft(player); break;
                case Navigation.Right: base.triggerRight(player); break;
                default: break;
            }
            
        }

        public override string getDisplayText()
        {
            string str = mName + ": " + String.Format("{0:0.00},{1:0.00},{2:0.00}", mVector.X, mVector.Y, mVector.Z);
            return str;
        }

        /// <summary>
        /// Also writes each component into its child so later steps start from the new vector, and
        /// no handlers run.
        /// </summary>
        public Vector3 Vector
        {
            set
            {
                this.mVector = value;
                ((Menu_Value)mChildren[0]).Value = mVector.X;
                ((Menu_Value)mChildren[1]).Value = mVector.Y;
                ((Menu_Value)mChildren[2]).Value = mVector.Z;
            }
            get { return mVector; }
        }
    }

}
