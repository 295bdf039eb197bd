/*
 * Models a 2D chain of cubic Bezier segments, each running from one point's center to the next,
 * and measures the chain by sampling. Points are appended between startModifying and endModifying;
 * endModifying clears the bounding box and recomputes the cached total length.
 * calculateSegmentLength underlies both calculateLength and calculatePoint: it splits a segment
 * into straight chords, sums their lengths and also grows the shared bounding box. So the box
 * covers every point sampled since the last endModifying, and calculatePoint spreads a 0-to-1
 * parameter over segments by their share of the cached length.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using System.Xml;
using Microsoft.Xna.Framework.Graphics;
using Elnevo.Graphics;
using Elnevo.Utilities;

namespace Elnevo.Splines
{
    public class BezierSpline2D
    {
        #region Protected Classes
        /// <summary>
        /// The handle2 of one point and the handle1 of the next shape the segment between them; the
        /// first point's handle1 and the last point's handle2 are never read.
        /// </summary>
        public class SplinePoint
        {
            public Vector2 handle1;
            public Vector2 center;
            public Vector2 handle2;

            public SplinePoint()
            {
            }

            public SplinePoint(Vector2 h1, Vector2 cen, Vector2 h2)
            {
                handle1 = h1;
                center = cen;
                handle2 = h2;
            }
        }
        #endregion

        #region Protected Members
        /// <summary>
        /// Set only by endModifying, so points added later leave it stale until endModifying runs
        /// again.
        /// </summary>
        protected float _Length;
        protected List<SplinePoint> _Points = new List<SplinePoint>();

        protected int _DrawDivisions = 10;
        
        /// <summary>
        /// Starts empty and is reset in endModifying, then grows with every segment sample taken,
        /// including those taken inside calculatePoint.
        /// </summary>
        protected AABB2 _AABB = new AABB2(false);
        #endregion

        #region Constructor
        public BezierSpline2D()
        {

        }

        public BezierSpline2D(XmlElement rootElem)
        {
            // Any other element name leaves an empty spline with length 0 and no error.
            if (rootElem.Name != "Curve")
                return;

            startModifying();

            XmlNodeList nodes = rootElem.GetElementsByTagName("Point");

            foreach (XmlElement node in nodes)
            {
                SplinePoint sp = new SplinePoint();

                sp.handle1 = XmlValueParser.parseVector2(node, "handle1");
                sp.center = XmlValueParser.parseVector2(node, "center");
                sp.handle2 = XmlValueParser.parseVector2(node, "handle2");

                addSplinePoint(sp);
            }

            // Uses 25 chords per segment; calculatePoint divides freshly sampled segment lengths
            // by this total, so its shares add up to 1 only when it is called with the same count.
            endModifying(25);
        }
        #endregion

        #region Modifying The Spline
        public void startModifying()
        {
        }

        public void addSplinePoint(SplinePoint sp)
        {
            _Points.Add(sp);
        }

        public void endModifying(int lengthCalcDivisions)
        {
            _AABB.clear();
            _Length = calculateLength(lengthCalcDivisions);
        }
        #endregion

        #region Spline Calculations

        public float calculateLength(int divisionsPerSegment)
        {
            float retVal = 0.0f;
            // Fewer than two points give no segments and a length of 0.
            for (int i = 0; i < _Points.Count - 1; ++i)
            {
                retVal += calculateSegmentLength(i, divisionsPerSegment);
            }
            return retVal;
        }

        public float calculateSegmentLength(int segmentIndex, int divisions)
        {
            float d = 0.0f;

            Vector2 prevPt, newPt;
            // Example with 4 divisions: samples at t = 0, 0.25, 0.5, 0.75 and 1 give 4 chords,
            // whose summed length never exceeds the true arc length and approaches it as divisions
            // grow.
            interpSegment(_Points[segmentIndex], _Points[segmentIndex + 1], 0.0f, out prevPt);
            _AABB.expandToInclude(prevPt);

            for (int i = 1; i <= divisions; ++i)
            {
                interpSegment(_Points[segmentIndex], _Points[segmentIndex + 1], (float)i / (float)divisions, out newPt);
                _AABB.expandToInclude(newPt);
                d += Vector2.Distance(prevPt, newPt);
                prevPt = newPt;
            }

            return d;
        }

        public Vector2 calculatePointOnSegment(int segmentID, float d)
        {
            Vector2 retVal;
            interpSegment(_Points[segmentID], _Points[segmentID + 1], d, out retVal);
            return retVal;
        }

        public void calculatePointOnSegment(int segmentID, float d, out Vector2 ret)
        {
            interpSegment(_Points[segmentID], _Points[segmentID + 1], d, out ret);
        }

        // d must be in [0.0, 1.0]
        // returns the point along the curve
        public Vector2 calculatePoint(float d, int divisionsPerSegment)
        {
            // Relies on _Length from the last endModifying and needs at least two points, because
            // the fallback segment index is Count - 2.
            float fTotalLength = _Length;

            float fSegFractionStart      = 0.0f;
            float fSegmentFractionToFind = 1.0f;
            int iFoundSegment            = _Points.Count - 2;

            for (int i = 0; i < _Points.Count - 1; ++i)
            {
                float fSegLength   = calculateSegmentLength(i, divisionsPerSegment);
                // A total length of zero makes this NaN, so no segment matches and the end of the
                // last segment is used, as it is when rounding leaves the shares just short of 1.
                float fSegFraction = fSegLength / fTotalLength;

                float fTentSegEnd   = fSegFractionStart + fSegFraction;

                // Example: segment lengths 30 and 10 with a total of 40; d = 0.5 stops in segment
                // 0 (end 0.75) with local t = 0.5 / 0.75 ≈ 0.667, while d = 0.9 passes it and
                // lands in segment 1 with t = (0.9 - 0.75) / 0.25 = 0.6. The local t is Bezier
                // time, so equal steps in t inside a segment are not equal distances.
                if (fTentSegEnd >= d)
                {
                    iFoundSegment = i;

                    // Normalize how far into the found range d lies; that's our local t-value
                    fSegmentFractionToFind = (d - fSegFractionStart) / (fTentSegEnd - fSegFractionStart);

                    break;
                }

                // Commit the range sub [0, 1] so far calculated, then look in the next range
                fSegFractionStart = fTentSegEnd;
            }

            // Use the local t-value to generate our point and return it
            return calculatePointOnSegment(iFoundSegment, fSegmentFractionToFind);
        }

        public AABB2 getSegmentAABB(int segmentID, int divisions)
        {
            // A separate box that leaves _AABB untouched; the divisions + 1 samples include both
            // ends of the segment.
            AABB2 aabb = new AABB2(false);
            for (int i = 0; i <= divisions; ++i)
            {
                aabb.expandToInclude(calculatePointOnSegment(segmentID, (float)i / (float)divisions));
            }
            return aabb;
        }
        #endregion

        #region Accessors
        public List<SplinePoint> Points { get { return _Points; } }
        /// <summary>
        /// Returns the length cached by endModifying, not a fresh calculation.
        /// </summary>
        public float CashedLength { get { return _Length; } }
        /// <summary>
        /// Returns the live box, so later length or point calculations keep enlarging the object
        /// the caller holds.
        /// </summary>
        public AABB2 AABB { get { return _AABB; } }
        #endregion

        #region Protected Utility Methods
        protected void interpSegment(SplinePoint pt1, SplinePoint pt2, float d, out Vector2 vec)
        {
            // Applies the cubic Bernstein weights (1-t)^3, 3(1-t)^2 t, 3(1-t) t^2 and t^3; at t =
            // 0.5 they are 0.125, 0.375, 0.375 and 0.125, and t = 0 or 1 returns pt1.center or
            // pt2.center exactly.
            float OMT = 1.0f - d; // One minus t
            float t = d;

            vec.X = pt1.center.X * OMT * OMT * OMT
                  + pt1.handle2.X * 3.0f * OMT * OMT * t
                  + pt2.handle1.X * 3.0f * OMT * t * t
                  + pt2.center.X * t * t * t;

            vec.Y = pt1.center.Y * OMT * OMT * OMT
                  + pt1.handle2.Y * 3.0f * OMT * OMT * t
                  + pt2.handle1.Y * 3.0f * OMT * t * t
                  + pt2.center.Y * t * t * t;

        }
        #endregion
    }
}
