/*
 * Stores a rectangle as its Min and Max corners plus a validity flag, where an invalid box holds
 * no points. Growth goes through expandToInclude: the first point given to an invalid box snaps
 * both corners onto it and marks the box valid, and later points only push the corners outward.
 * translatedAABB uses this to wrap the turned, moved corners of a box.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Elnevo.Utilities;

namespace Elnevo.Graphics
{
    /// <summary>
    /// Axis-Aligned Bounding Box in 2 dimensions to be used for
    /// controlling object boundaries.
    /// </summary>
    public struct AABB2
    {
        public Vector2 Min;
        public Vector2 Max;

        #region Helper properties
        public Vector2 Center
        {
            // Midpoint of the corners; for Min (0,0) and Max (4,2) this gives (2,1).
            get { return Min + (Max - Min) * 0.5f; }
        }

        public Vector2 Size
        {
            get { return Max - Min; }
        }
        #endregion

        public enum PointValidity
        {
            Invalid,
            Valid,
        };

        public PointValidity Validity;

        #region Constructors
        /// <summary>
        /// Both corners start at the origin, so true gives a valid zero-size box holding only the
        /// origin, while false gives an empty box ready to be grown.
        /// </summary>
        public AABB2(bool valid)
        {
            Min = Max = Vector2.Zero;

            Validity = valid ? PointValidity.Valid : PointValidity.Invalid;
        }

        public AABB2(ref Vector2 minPt, ref Vector2 maxPt)
        {
            Min = minPt;

            Max = maxPt;

            Validity = PointValidity.Valid;
        }

        public AABB2(Vector2 minPt, Vector2 maxPt)
        {
            Min = minPt;

            Max = maxPt;

            Validity = PointValidity.Valid;
        }

        public AABB2(AABB2 copyMe)
        {
            Min = copyMe.Min;
            Max = copyMe.Max;
            Validity = copyMe.Validity;
        }
        #endregion

        /// <summary>
        /// Invalidate a bounding box so that
        /// no points will be considered
        /// inside it
        /// </summary>
        public void clear()
        {
            // The Invalid flag, not the zeroed corners, is what empties the box: contains then
            // fails and the next expandToInclude starts over from its point.
            Min.X = Max.X = Min.Y = Max.Y = 0.0f;
            Validity = PointValidity.Invalid;
        }

        #region Make bounding box include a point by expanding the bounds if the point lies outside
        public void expandToInclude(ref Vector2 pt)
        {
            if (Validity == PointValidity.Valid)
            {
                // The else-if is enough because, while Min stays at or below Max, a point below
                // Min cannot also lie above Max.
                if (pt.X < Min.X)
                    Min.X = pt.X;
                else if (pt.X > Max.X)
                    Max.X = pt.X;

                if (pt.Y < Min.Y)
                    Min.Y = pt.Y;
                else if (pt.Y > Max.Y)
                    Max.Y = pt.Y;
            }
            else
            {
                // An empty box has no bounds to widen, so it becomes the single point.
                Min = Max = pt;
                Validity = PointValidity.Valid;
            }
        }

        public void expandToInclude(Vector2 pt)
        {
            if (Validity == PointValidity.Valid)
            {
                if (pt.X < Min.X)
                    Min.X = pt.X;
                else if (pt.X > Max.X)
                    Max.X = pt.X;

                if (pt.Y < Min.Y)
                    Min.Y = pt.Y;
                else if (pt.Y > Max.Y)
                    Max.Y = pt.Y;
            }
            else
            {
                Min = Max = pt;
                Validity = PointValidity.Valid;
            }
        }


        /// <summary>
        /// A box is spanned by its two corners, so taking in Min and Max covers all of it; if this
        /// box is empty, the first call snaps to aabb.Min and the second stretches to aabb.Max.
        /// </summary>
        public void expandToInclude(AABB2 aabb)
        {
            expandToInclude(ref aabb.Min);
            expandToInclude(ref aabb.Max);
        }
        #endregion

        /// <summary>
        /// Calculate the AABB of this AABB if it were rotated about
        /// the origin by the angle specified and would translated by
        /// position specified.
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="angle"></param>
        /// <returns></returns>
        public AABB2 translatedAABB(Vector2 pos, float angle)
        {
            // Starts empty so the first corner sets both bounds. Each corner is rotated before it
            // is moved, so the box turns about the origin, not its center. All four corners are
            // needed because rotation takes them off the axes: a box 2 wide and 1 high turned a
            // quarter turn yields one 1 wide and 2 high.
            AABB2 retAABB = new AABB2(false);
            Vector2 nextPt = new Vector2();

            // lower left corner
            nextPt.X = Min.X;
            nextPt.Y = Min.Y;

            // Rotate this point
            MathHelpers.rotateVector(ref nextPt, angle);

            // Translate
            nextPt.X = nextPt.X + pos.X;
            nextPt.Y = nextPt.Y + pos.Y;

            // include this point in our new AABB
            retAABB.expandToInclude(ref nextPt);

            // lower right
            nextPt.X = Max.X;
            nextPt.Y = Min.Y;

            // rotate
            MathHelpers.rotateVector(ref nextPt, angle);

            // translate
            nextPt.X = nextPt.X + pos.X;
            nextPt.Y = nextPt.Y + pos.Y;

            // include
            retAABB.expandToInclude(ref nextPt);

            // upper right
            nextPt.X = Max.X;
            nextPt.Y = Max.Y;

            // rotate
            MathHelpers.rotateVector(ref nextPt, angle);

            // translate
            nextPt.X = nextPt.X + pos.X;
            nextPt.Y = nextPt.Y + pos.Y;

            // include
            retAABB.expandToInclude(ref nextPt);

            // upper left
            nextPt.X = Min.X;
            nextPt.Y = Max.Y;

            // rotate
            MathHelpers.rotateVector(ref nextPt, angle);

            // translate
            nextPt.X = nextPt.X + pos.X;
            nextPt.Y = nextPt.Y + pos.Y;

            // include
            retAABB.expandToInclude(ref nextPt);

            return retAABB;
        }

        public void pad(Vector2 padding)
        {
            // An empty box stays empty. Padding (1,2) turns (0,0)-(4,4) into (-1,-2)-(5,6).
            if (Validity == PointValidity.Valid)
            {
                Min -= padding;
                Max += padding;
            }
        }

        /// <summary>
        /// Checks if a given point lies inside this AABB
        /// </summary>
        /// <param name="pt"></param>
        /// <returns></returns>
        public bool contains(ref Vector2 pt)
        {
            // An empty box contains nothing, not even a point at its zeroed corners.
            if(Validity==PointValidity.Invalid)
                return false;

            // Edges are inclusive, so a point on the border counts as inside.
            return (pt.X >= Min.X && pt.X <= Max.X && pt.Y >= Min.Y && pt.Y <= Max.Y);
        }

        public bool contains(Vector2 pt)
        {
            if (Validity == PointValidity.Invalid)
                return false;

            return (pt.X >= Min.X && pt.X <= Max.X && pt.Y >= Min.Y && pt.Y <= Max.Y);
        }

        public bool intersects(ref AABB2 box)
        {
            // Boxes overlap when their spans overlap on both axes; with <= and >, boxes sharing
            // only an edge or corner count as intersecting.
            bool x = (Min.X <= box.Max.X) && (Max.X >= box.Min.X);
            bool y = (Min.Y <= box.Max.Y) && (Max.Y >= box.Min.Y);
            return (x && y);
        }

        public bool intersects(AABB2 box)
        {
            bool x = (Min.X <= box.Max.X) && (Max.X >= box.Min.X);

            // Returning once the X spans miss skips the Y test; the result matches the ref
            // overload.
            if (!x)
                return false;

            bool y = (Min.Y <= box.Max.Y) && (Max.Y >= box.Min.Y);

            if (!y)
                return false;

            return true;
        }
    }
}
