using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Elnevo.UI
{
    /// <summary>
    /// A menu for selecting from a list of icons.
    /// </summary>
    public class Menu_IconList : Menu
    {
        /// <summary>
        /// Locked and IconRect are only stored here; drawing code elsewhere decides how they are
        /// used.
        /// </summary>
        public struct IconItem
        {
            public string Name;
            public Texture2D Icon;
            public Rectangle IconRect;
            public bool Locked;
        }

        protected int mIconDrawSize = 48;
        protected int mIconDrawCount = 7;
        protected int mIconDrawPadding = 12;
        protected int mIconDrawOffset = 0;

        protected List<IconItem> mIconItems = new List<IconItem>();
        protected int mSelectedIcon = 0;

        protected SpriteEffects mIconEffects = SpriteEffects.None;

        protected Texture2D mLockTexture;

        public Menu_IconList(string name)
            : base(name)
        {
            _initSize();
        }

        public Menu_IconList(string name, IconItem[] items)
            : base(name)
        {
            // The size does not depend on the items, so it is set once, even for an empty array.
            foreach (IconItem i in items)
            {
                addIconItem(i);
            }
            _initSize();
        }

        public Menu_IconList(string name, IconItem[] items, int id)
            : base(name, id)
        {
            foreach (IconItem i in items)
            {
                addIconItem(i);
            }
            _initSize();
        }

        public Menu_IconList(string name, IconItem[] items, Menu parent)
            : base(name, parent)
        {
            foreach (IconItem i in items)
            {
                addIconItem(i);
            }
            _initSize();
        }

        public Menu_IconList(string name, IconItem[] items, Menu parent, int id)
            : base(name, parent, id)
        {
            foreach (IconItem i in items)
            {
                addIconItem(i);
            }
            _initSize();
        }

        /// <summary>
        /// Adapts screen size to current icon size, scale, padding, and amount drawn.
        /// </summary>
        protected void _initSize()
        {
            // With the defaults, 7 icons of 48 with 6 gaps of 12 give 7*48 + 6*12 = 408 pixels
            // wide, and 48 + 2*12 = 72 high.
            mPixelWidth = mIconDrawCount * mIconDrawSize + (mIconDrawCount - 1) * mIconDrawPadding;
            mPixelHeight = mIconDrawSize + mIconDrawPadding * 2;
        }

        /// <summary>
        /// Page (pixel-)left (scroll right).
        /// </summary>
        public override bool triggerLeft(int player)
        {
            // This wraps from the first icon to the last. On an empty list the index stays 0.
            mSelectedIcon = mSelectedIcon > 0 ? mSelectedIcon - 1 : Math.Max(mIconItems.Count - 1, 0);

            return base.triggerLeft(player);
        }

        /// <summary>
        /// Page (pixel-)right (scroll left).
        /// </summary>
        public override bool triggerRight(int player)
        {
            // This wraps from the last icon back to the first.
            mSelectedIcon = mSelectedIcon < mIconItems.Count - 1 ? mSelectedIcon + 1 : 0;

            return base.triggerRight(player);
        }

        public void addIconItem(IconItem item)
        {
            mIconItems.Add(item);
        }

        public void clearIconItems()
        {
            mIconItems.Clear();
            mSelectedIcon = 0;
        }

        /// <summary>
        /// An out-of-range index returns a placeholder named "ERR" with no icon instead of
        /// throwing.
        /// </summary>
        public IconItem getIconItemAt(int i)
        {
            if (i >= 0 && i < mIconItems.Count)
                return mIconItems[i];
            else
            {
                IconItem ii = new IconItem();
                ii.Name = "ERR";
                ii.Icon = null;
                return ii;
            }
        }

        /// <summary>
        /// Out-of-range indices are ignored, so this can replace items but never add one.
        /// </summary>
        public void setItem(int i, IconItem item)
        {
            if (i >= 0 && i < mIconItems.Count)
                mIconItems[i] = item;
        }

        /// <summary>
        /// This throws while the list is empty; clearIconItems puts mSelectedIcon back to 0 so it
        /// reads the first item once items are added again.
        /// </summary>
        public string CurrentName { get { return mIconItems[mSelectedIcon].Name; } }

        public void setSelectedItem(int i)
        {
            if (i >= 0 && i < mIconItems.Count)
                mSelectedIcon = i;
        }

        public override bool UsePixelWidth
        {
            get
            {
                return true;
            }
        }

        public override bool UsePixelHeight
        {
            get
            {
                return true;
            }
        }

        public int ItemCount { get { return mIconItems.Count; } }

        public int IconPadding { get { return mIconDrawPadding; } }

        public int IconSize { get { return mIconDrawSize; } }

        public int IconDrawCount { get { return mIconDrawCount; } }

        public int IconDrawOffset { get { return mIconDrawOffset; } set { mIconDrawOffset = value; } }

        public int SelectedItem { get { return mSelectedIcon; } }

        public SpriteEffects IconEffects { get { return mIconEffects; } set { mIconEffects = value; } }

        public Texture2D LockTexture
        {
            get { return mLockTexture; }
            set { mLockTexture = value; }
        }
    }
}
