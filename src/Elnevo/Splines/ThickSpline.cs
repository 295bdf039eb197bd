/*
 * Turns a 2D Bezier spline into a ribbon of triangles with a set thickness, and draws it. The
 * constructor and the Thickness, DivisionsPerSegment and NormalPad setters call generateVerts. It
 * samples each segment at evenly spaced amounts, puts one vertex on the curve and a second one
 * offset along the curve's normal, then flattens places where the offset edge folds back. drawMe
 * renders the whole strip from the cached array, and drawSegment renders one segment's slice.
 * Neither recomputes anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Elnevo.Splines
{
    public class ThickSpline
    {
        BezierSpline2D _Spline;
        float _Thickness;
        int _DivisionsPerSegment;
        float _NormalPad;
        /// <summary>
        /// Interleaved pairs: index 2n is sample n on the curve in Color1, and 2n+1 is the same
        /// sample pushed Thickness along the negative normal in Color2.
        /// </summary>
        VertexPositionColor[] _Verts;
        /// <summary>
        /// Triangles in the strip, two for each gap between consecutive samples.
        /// </summary>
        int _TriCount;
        Color _Color1,_Color2;
        /// <summary>
        /// How many samples on each side of a detected fold join its smoothing group; the
        /// constructor replaces the default of 3.
        /// </summary>
        int _KinkSmoothPad=3;

        public ThickSpline(BezierSpline2D s, float thickness, int divisionsPerSegment, float normalPad,Color color1, Color color2,int kinkSmoothPad)
        {
            _Spline = s;
            _Thickness = thickness;
            _DivisionsPerSegment = divisionsPerSegment;
            _NormalPad = normalPad;
            _Color1 = color1;
            _Color2 = color2;
            _KinkSmoothPad = kinkSmoothPad;
            generateVerts();
        }

        /// <summary>
        /// Draws this spline onto the screen
        /// </summary>
        public void drawMe(GraphicsDevice gd)
        {
            // Culling is off because the strip's winding depends on which way the curve bends;
            // afterwards the mode is set to counter-clockwise culling, not to whatever it was
            // before.
            gd.RenderState.CullMode = CullMode.None;
            gd.DrawUserPrimitives<VertexPositionColor>(PrimitiveType.TriangleStrip,
                                                        _Verts, 0, _TriCount);
            gd.RenderState.CullMode = CullMode.CullCounterClockwiseFace;
        }

        /// <summary>
        /// Draws one segment of this spline onto the screen
        /// </summary>
        public void drawSegment(GraphicsDevice gd,int segment)
        {
            gd.RenderState.CullMode = CullMode.None;
            // A segment owns DivisionsPerSegment sample pairs, so it starts at vertex segment*D*2.
            // Its D*2 triangles use 2D+2 vertices and reach the first pair of the next segment, so
            // the pieces join. With D=4, segment 1 uses vertices 8 to 17. The last segment ends
            // exactly on the final pair added after the main loop.
            gd.DrawUserPrimitives<VertexPositionColor>(PrimitiveType.TriangleStrip,
                                                        _Verts, segment*_DivisionsPerSegment*2, _DivisionsPerSegment * 2);
            gd.RenderState.CullMode = CullMode.CullCounterClockwiseFace;
        }

        #region Generating Verts
        /// <summary>
        /// This is where the vertices are actually calcuated for the sake of speeding up drawing and simulation
        /// </summary>
        private void generateVerts()
        {
            // Each segment contributes D samples and the end point is added after the loop, giving
            // (P-1)*D+1 samples. With 3 points and D=4 that is 9 samples, 18 vertices and 16
            // triangles.
            int totalPoints = _Spline.Points.Count + (_Spline.Points.Count - 1) * (_DivisionsPerSegment - 1);

            _Verts = new VertexPositionColor[totalPoints * 2];
            _TriCount = ((totalPoints - 1) * 2);

            Vector3[] norms = new Vector3[totalPoints];
            int currPoint = 0;

            Vector3 prevPosition=Vector3.Zero;
            Vector3 prevPosition2=Vector3.Zero;


            // Sample indices whose offset vertex will be averaged; the Contains checks keep it
            // free of duplicates.
            List<int> kinks = new List<int>();

            for (int i = 0; i < _Spline.Points.Count-1; i++)
            {
                _Spline.calculateSegmentLength(i, _DivisionsPerSegment);

                for(int k=0;k<_DivisionsPerSegment;k++)
                {
                    // amt runs from 0 to (D-1)/D and never reaches 1, since amount 1 of a segment
                    // is amount 0 of the next.
                    float amt = (float)k/(float)_DivisionsPerSegment;

                    Vector3 currentPosition=new Vector3(_Spline.calculatePointOnSegment(i,amt),0f);
                    _Verts[currPoint*2] = new VertexPositionColor(currentPosition, _Color1);

                    Vector2 tangentBefore,tangentAfter;

                    //Pull the tangent before
                    if (k > 0)
                    {
                        tangentBefore = _Spline.calculatePointOnSegment(i, amt - _NormalPad);
                    }
                    else
                    {
                        // On a segment's first sample the point behind is taken from the previous
                        // segment at 1-NormalPad; the very first sample instead evaluates segment
                        // 0 at a negative amount.
                        if (i > 0)
                        {
                            tangentBefore = _Spline.calculatePointOnSegment(i-1, 1f - _NormalPad);
                        }
                        else
                        {
                            tangentBefore = _Spline.calculatePointOnSegment(i, -_NormalPad);
                        }
                    }
                    if (k < _DivisionsPerSegment -1)
                    {
                        tangentAfter = _Spline.calculatePointOnSegment(i, amt + _NormalPad);
                    }
                    else
                    {
                        // Mirrors the before case: a segment's last sample looks ahead into the
                        // next segment, and the last segment evaluates itself past amount 1.
                        if (i < _Spline.Points.Count - 2)
                        {
                            tangentAfter = _Spline.calculatePointOnSegment(i + 1, 0f + _NormalPad);
                        }
                        else
                        {
                            tangentAfter = _Spline.calculatePointOnSegment(i, 1f+_NormalPad);
                        }
                    }

                    // The chord between the two nearby points approximates the tangent; rotating
                    // it 90 degrees gives the normal (-y, x).
                    Vector2 tangent = (tangentAfter - tangentBefore);
                    tangent.Normalize();

                    norms[i] = new Vector3(-tangent.Y, tangent.X, 0f);

                    // With Thickness 2 and normal (0,1), the offset vertex lands 2 units below the
                    // curve point.
                    Vector3 position2 = _Verts[currPoint * 2].Position + norms[i] * -_Thickness;
                    _Verts[currPoint * 2 + 1] = new VertexPositionColor(position2, _Color2);
                    // The first sample has no previous pair to compare with.
                    if (i != 0 || k!=0)
                    {
                        Vector3 v1 = currentPosition - prevPosition;
                        Vector3 v2 = position2 - prevPosition2;
                        // A non-positive dot product means the offset edge moved against the curve
                        // edge between consecutive samples, which is where the offset side folds
                        // over itself.
                        float dot = Vector3.Dot(v1, v2);

                        if (dot <= 0f)
                        {
                            //Found a kink, smooth pad the it!
                            for(int k2=_KinkSmoothPad;k2>0;k2--)
                            {
                                // Padding behind the fold; indices below 0 are skipped.
                                if (!kinks.Contains(currPoint-k2) && currPoint-k2>=0)
                                {
                                    kinks.Add(currPoint-k2);
                                }
                            }
                            if (!kinks.Contains(currPoint)) kinks.Add(currPoint);
                            // The last point is added after the loop, so the padding stops before it.
                            for (int k2 = 0; k2 < _KinkSmoothPad; k2++)
                            {
                                if (!kinks.Contains(currPoint+k2) && currPoint+k2<totalPoints-1)
                                {
                                    kinks.Add(currPoint+k2);
                                }
                            }
                        }
                    }
                    prevPosition = currentPosition;
                    prevPosition2 = position2;
                    currPoint++;
                }

                // Kink indices that are at most 2 apart form one group. When a group ends, every
                // offset vertex in it is moved to the group's average position, which flattens the
                // fold. This runs after the last segment, once every padded point has its vertices.
                if (kinks.Count > 0 && i == _Spline.Points.Count - 2)
                {

                    int kStart = 0;
                    int k2 = kinks[0];
                    int avgCount = 0;
                    Vector3 avgPos = Vector3.Zero;
                    for (int k = 0; k < kinks.Count; k++)
                    {
                        int ki = kinks[k];
                        // Compares with the previous index, not the group start, so 4,5,7,9 stays
                        // one group; on the first pass k2 equals kinks[0], so the difference is 0.
                        if (ki - k2 <= 2)
                        {
                            //Continuous kink, keep going!
                            avgPos += _Verts[ki * 2 + 1].Position;
                            avgCount++;
                        }
                        else
                        {
                            //finished group
                            avgPos /= avgCount;
                            // Writes the average to each member of the group that just closed,
                            // from kStart up to but not including the index that opened the next
                            // group.
                            for (int k3 = kStart; k3 < k; k3++)
                            {
                                _Verts[kinks[k3] * 2 + 1].Position = avgPos;
                                _Verts[kinks[k3] * 2].Color = Color.Red;
                                _Verts[kinks[k3] * 2+1].Color = Color.Yellow;
                            }
                            kStart = k;
                            avgCount = 1;
                            // The new group starts from this index's own offset position, so
                            // avgCount restarts at 1.
                            avgPos = _Verts[ki * 2 + 1].Position;
                        }
                        k2 = ki;
                    }
                    //finish the last group
                    avgPos /= avgCount;
                    for (int k3 = kStart; k3 < kinks.Count; k3++)
                    {
                        _Verts[kinks[k3] * 2 + 1].Position = avgPos;
                        _Verts[kinks[k3] * 2].Color = Color.Red;
                        _Verts[kinks[k3] * 2+1].Color = Color.Yellow;
                    }
                }

            }

            //Tack on last point
            Vector2 lastpoint = _Spline.calculatePointOnSegment(_Spline.Points.Count - 2, 1f);
            _Verts[currPoint * 2] = new VertexPositionColor(new Vector3(lastpoint, 0f), _Color1);
            // The tangent runs from 1-NormalPad, clamped to 0, up to an amount no greater than 1,
            // so it does not look past the end.
            Vector2 temp = _Spline.calculatePointOnSegment(_Spline.Points.Count - 2, Math.Max(0f, 1f - _NormalPad));
            Vector2 temp2 = _Spline.calculatePointOnSegment(_Spline.Points.Count - 2, Math.Min(1f + _NormalPad, 1f));
            Vector2 tang = temp2 - temp;
            tang.Normalize();
            norms[totalPoints - 1] = new Vector3(-tang.Y, tang.X, 0f);
            _Verts[currPoint * 2 + 1] = new VertexPositionColor(_Verts[currPoint * 2].Position +
                                                                            norms[totalPoints - 1] * -_Thickness, _Color2);
        }

        #endregion
        #region Properties

        public float Thickness
        {
            get { return _Thickness; }
            // Each assignment reruns the full generation, rebuilding every vertex.
            set { _Thickness = value; generateVerts(); }
        }

        public int DivisionsPerSegment
        {
            get { return _DivisionsPerSegment; }
            set { _DivisionsPerSegment = value; generateVerts(); }
        }

        public float NormalPad
        {
            get { return _NormalPad; }
            set { _NormalPad = value; generateVerts(); }
        }

        public Color Color1
        {
            get { return _Color1; }
            // Only stores the colour; the vertices keep their old colours until a rebuilding
            // setter runs.
            set { _Color1 = value;}
        }

        public Color Color2
        {
            get { return _Color2; }
            set { _Color2 = value;}
        }

        #endregion
    }
}
