/*
 * A fixed-size menu item that picks one colour from a palette of mHueCount fully saturated hues
 * followed by mGreyCount greys, held as a single index. Left and right step the index and wrap at
 * both ends, then pass on to the base Menu handling. HueAt, SaturationAt and ValueAt turn an index
 * into hue in degrees, saturation and value. setSelectedItem can also pick the index whose HSV is
 * nearest to a given triple.
 */
using Elnevo.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Elnevo.Input;
using Elnevo.Utilities;
using Elnevo.Localization;

namespace Snowboarder
{
    public class Menu_HSVList : Menu
    {
        protected int mSelectedHue;

        protected int mHueCount = 24;
        protected int mGreyCount = 6;

        protected int mIconDrawSize = 48;
        protected int mIconDrawCount = 7;
        protected int mIconDrawPadding = 12;

        public Menu_HSVList(string name) : base(name) { _initSize(); }
        public Menu_HSVList(string name, int id)
            : base(name, id)
        {
            _initSize();
        }
        public Menu_HSVList(string name, Menu parent)
            : base(name, parent)
        {
            _initSize();
        }
        public Menu_HSVList(string name, Menu parent, int id)
            : base(name, parent, id)
        {
            _initSize();
        }
        protected void _initSize()
        {
            // With the defaults, 7*48 + 6*12 = 408 pixels wide, and the height is 48 + 2*12 = 72.
            // The IconSize and IconDrawCount setters do not call this again, so later changes
            // leave the size as it is.
            mPixelWidth = mIconDrawCount * mIconDrawSize + (mIconDrawCount - 1) * mIconDrawPadding;
            mPixelHeight = mIconDrawSize + mIconDrawPadding * 2;
        }
        public override bool triggerLeft(int player)
        {
            // With the defaults, stepping left from index 0 wraps to the last grey, 24 + 6 - 1 =
            // 29.
            mSelectedHue = (mSelectedHue > 0) ? (mSelectedHue - 1) : (mHueCount + mGreyCount - 1);
            return base.triggerLeft(player);
        }
        public override bool triggerRight(int player)
        {
            mSelectedHue = (mSelectedHue < mHueCount + mGreyCount - 1) ? (mSelectedHue + 1) : (0);
            return base.triggerRight(player);
        }

        public void setSelectedItem(int i)
        {
            // Out-of-range indices, including -1, are ignored, and the current selection stays.
            if (i >= 0 && i < mHueCount + mGreyCount)
                mSelectedHue = i;
        }
        public void setSelectedItem(float h, float s, float v)
        {
            // Hue is in degrees, while saturation and value are 0 to 1, so hue differences
            // dominate the distance. If no candidate comes within a squared distance of 1000,
            // closest stays -1 and the selection does not change.
            int closest = -1;
            float bestDist = 1000.0f;
            Vector3 hsv = new Vector3(h,s,v);
            for (int i = 0; i < mHueCount + mGreyCount; ++i)
            {
                Vector3 temp = new Vector3(HueAt(i), SaturationAt(i), ValueAt(i));
                //do not need to take the squart root, only care about relative closeness
                float dist;
                Vector3.DistanceSquared(ref hsv, ref temp, out dist);           
                if (dist < bestDist)
                {
                    bestDist = dist;
                    closest = i;
                }
            }
            setSelectedItem(closest);
        }

        public float HueAt(int id)
        {
            // With 24 hues, id 6 gives 6/24*360 = 90 degrees.
            return ((float)id / (float)HueCount) * 360.0f ;
        }
        public float SaturationAt(int id)
        {
            // Ids from HueCount on are the greys: with 24 hues, id 24 is the first grey.
            if (id < HueCount) 
                return 1.0f;
            return 0.0f;
        }
        public float ValueAt(int id)
        {
            if (id < HueCount)
                return 1.0f;
            // The greys come after that: ids 24 to 29 give value 0 to 5/6, with hue from 360.
            return (float)(id - HueCount) / (float)GreyCount;
        }

        public override bool UsePixelWidth { get { return true; } }
        public override bool UsePixelHeight { get { return true; } }

        public int HueCount { get { return mHueCount; } set { mHueCount = value; } }
        public int GreyCount { get { return mGreyCount; } set { mGreyCount = value; } }

        public int IconPadding { get { return mIconDrawPadding; } }
        public int IconSize { get { return mIconDrawSize; } set { mIconDrawSize = value; } }
        public int IconDrawCount { get { return mIconDrawCount; } set { mIconDrawCount = value; } }

        public int SelectedItem { get { return mSelectedHue; } }
        /// <summary>
        /// These mirror HueAt, SaturationAt and ValueAt for the current selection.
        /// </summary>
        public float Hue { get { return ((float)SelectedItem / (float)HueCount) * 360.0f; } }
        public float Saturation { get { if (SelectedItem < HueCount) return 1.0f; return 0.0f; } }
        public float Value { get { if (SelectedItem < HueCount) return 1.0f; return (float)(SelectedItem - HueCount) / (float)GreyCount; } }

    }
}
