// Stand-in for the Box2DX physics library (a Box2D 2.0 port), written from the game's callers.
// This file covers the narrow phase: the contact manifold of a shape pair (polygon-polygon by
// separating axes and clipping, polygon-circle, and polygons or circles against one-sided edges),
// up to two points, each kept in body coordinates so the solver can re-measure it. Against edges,
// points still apart by less than the pair's motion in one step are kept too (speculative), so a
// fast body cannot pass through the ground in one step.
using System.Collections.Generic;
using Box2DX.Common;
using V = System.Numerics.Vector2;

namespace Box2DX.Collision
{
    /// <summary>
    /// One touching point: an incident point (a vertex, or a circle's centre) in its own body's
    /// coordinates against a reference plane (a face, or a vertex's direction) in the other's.
    /// </summary>
    internal class ManifoldPoint
    {
        internal bool RefIsShape1;
        internal V LocalNormal, LocalPlanePoint, LocalPoint;
        /// <summary>Radius of the incident shape (circles); its surface lies this far inside the point.</summary>
        internal float IncRadius;
        internal uint Key;
        internal float Separation;
        /// <summary>Touching (within the slop), as against only near; the listener hears of touching points only.</summary>
        internal bool Touching;
        internal float NormalImpulse, TangentImpulse;
        internal float NormalMass, TangentMass, VelocityBias;

        /// <summary>World normal pointing from shape 1 to shape 2, the contact point and the separation (negative when overlapping).</summary>
        internal void World(XForm xf1, XForm xf2, out V normal, out V point, out float separation)
        {
            XForm refXf = RefIsShape1 ? xf1 : xf2, incXf = RefIsShape1 ? xf2 : xf1;
            V n = refXf.Rot(LocalNormal);
            V p = incXf.Apply(LocalPoint);
            separation = V.Dot(p - refXf.Apply(LocalPlanePoint), n) - IncRadius;
            point = p - IncRadius * n;
            normal = RefIsShape1 ? n : -n;
        }
    }

    internal class Manifold
    {
        internal ManifoldPoint[] Points = new ManifoldPoint[2];
        internal int PointCount;
        private List<ManifoldPoint> _Candidates = new List<ManifoldPoint>();

        internal void Add(bool refIsShape1, V localNormal, V localPlanePoint, V localPoint, float incRadius, uint key, float separation)
        {
            ManifoldPoint p = new ManifoldPoint();
            p.RefIsShape1 = refIsShape1;
            p.LocalNormal = localNormal;
            p.LocalPlanePoint = localPlanePoint;
            p.LocalPoint = localPoint;
            p.IncRadius = incRadius;
            p.Key = key;
            p.Separation = separation;
            p.Touching = separation <= 0.005f;
            _Candidates.Add(p);
        }

        /// <summary>Keeps the two deepest candidates.</summary>
        internal void Finish()
        {
            _Candidates.Sort((a, b) => a.Separation.CompareTo(b.Separation));
            PointCount = System.Math.Min(2, _Candidates.Count);
            for (int i = 0; i < PointCount; ++i)
                Points[i] = _Candidates[i];
            _Candidates = null;
        }
    }

    internal static class NarrowPhase
    {
        /// <summary>Shapes of a pair are ordered polygon, circle, edge; shape 1 is the lower.</summary>
        internal static int Rank(Shape s) { return s is PolygonShape ? 0 : (s is CircleShape ? 1 : 2); }

        /// <summary>The manifold of an ordered pair, or null when they do not touch; margin is the speculative distance against edges.</summary>
        internal static Manifold Shapes(Shape s1, XForm xf1, Shape s2, XForm xf2, float margin)
        {
            Manifold m = new Manifold();
            if (s1 is PolygonShape p1)
            {
                if (s2 is PolygonShape p2) Polygons(m, p1, xf1, p2, xf2);
                else if (s2 is CircleShape c2) PolygonCircle(m, p1, xf1, c2, xf2);
                else if (s2 is EdgeShape e2) PolygonEdge(m, p1, xf1, e2, xf2, margin);
            }
            else if (s1 is CircleShape c1 && s2 is EdgeShape e)
                CircleEdge(m, c1, xf1, e, xf2, margin);
            m.Finish();
            return m.PointCount > 0 ? m : null;
        }

        /// <summary>The face of p1 that p2 lies furthest beyond, and that distance.</summary>
        private static float MaxSeparation(PolygonShape p1, XForm xf1, PolygonShape p2, XForm xf2, out int face)
        {
            float best = float.MinValue;
            face = 0;
            for (int i = 0; i < p1.Vertices.Length; ++i)
            {
                V n = xf1.Rot(p1.Normals[i]), v = xf1.Apply(p1.Vertices[i]);
                float s = float.MaxValue;
                foreach (V w in p2.Vertices)
                    s = System.Math.Min(s, V.Dot(n, xf2.Apply(w) - v));
                if (s > best)
                {
                    best = s;
                    face = i;
                }
            }
            return best;
        }

        /// <summary>Keeps the part of segment (a, b) where dot(n, p) &lt;= offset; false when none is left.</summary>
        private static bool Clip(ref V a, ref uint ka, ref V b, ref uint kb, V n, float offset)
        {
            float da = V.Dot(n, a) - offset, db = V.Dot(n, b) - offset;
            if (da > 0.0f && db > 0.0f) return false;
            if (da > 0.0f)
            {
                a = a + da / (da - db) * (b - a);
                ka |= 0x80;
            }
            else if (db > 0.0f)
            {
                b = b + db / (db - da) * (a - b);
                kb |= 0x80;
            }
            return true;
        }

        private static void Polygons(Manifold m, PolygonShape p1, XForm xf1, PolygonShape p2, XForm xf2)
        {
            int face1, face2;
            float s1 = MaxSeparation(p1, xf1, p2, xf2, out face1);
            if (s1 > 0.0f) return;
            float s2 = MaxSeparation(p2, xf2, p1, xf1, out face2);
            if (s2 > 0.0f) return;

            // The reference face is p1's unless p2's is clearly shallower.
            bool flip = s2 > 0.98f * s1 + 0.001f;
            PolygonShape rp = flip ? p2 : p1, ip = flip ? p1 : p2;
            XForm rxf = flip ? xf2 : xf1, ixf = flip ? xf1 : xf2;
            int face = flip ? face2 : face1;

            V n = rxf.Rot(rp.Normals[face]);
            int inc = 0;
            float minDot = float.MaxValue;
            for (int i = 0; i < ip.Normals.Length; ++i)
            {
                float d = V.Dot(n, ixf.Rot(ip.Normals[i]));
                if (d < minDot)
                {
                    minDot = d;
                    inc = i;
                }
            }
            int inc2 = (inc + 1) % ip.Vertices.Length;
            V a = ixf.Apply(ip.Vertices[inc]), b = ixf.Apply(ip.Vertices[inc2]);
            uint ka = (uint)inc, kb = (uint)inc2;
            V r1 = rxf.Apply(rp.Vertices[face]), r2 = rxf.Apply(rp.Vertices[(face + 1) % rp.Vertices.Length]);
            V t = V.Normalize(r2 - r1);
            if (!Clip(ref a, ref ka, ref b, ref kb, -t, -V.Dot(t, r1))) return;
            if (!Clip(ref a, ref ka, ref b, ref kb, t, V.Dot(t, r2))) return;

            uint faceKey = ((uint)face << 8) | (flip ? 0x10000u : 0u);
            float sa = V.Dot(n, a - r1), sb = V.Dot(n, b - r1);
            if (sa <= 0.0f) m.Add(!flip, rp.Normals[face], rp.Vertices[face], ixf.Inverse(a), 0.0f, faceKey | ka, sa);
            if (sb <= 0.0f) m.Add(!flip, rp.Normals[face], rp.Vertices[face], ixf.Inverse(b), 0.0f, faceKey | kb, sb);
        }

        private static void PolygonCircle(Manifold m, PolygonShape p, XForm xf1, CircleShape circle, XForm xf2)
        {
            V c = xf1.Inverse(xf2.Apply(circle.LocalPosition));
            float r = circle.Radius, best = float.MinValue;
            int face = 0;
            for (int i = 0; i < p.Vertices.Length; ++i)
            {
                float s = V.Dot(p.Normals[i], c - p.Vertices[i]);
                if (s > best)
                {
                    best = s;
                    face = i;
                }
            }
            if (best > r) return;
            V v1 = p.Vertices[face], v2 = p.Vertices[(face + 1) % p.Vertices.Length];
            V normal = p.Normals[face], plane = v1;
            uint key = (uint)face << 8;
            if (best > 0.0f && V.Dot(c - v1, v2 - v1) < 0.0f)
            {
                if (V.Distance(c, v1) > r) return;
                normal = V.Normalize(c - v1);
                key |= 1;
            }
            else if (best > 0.0f && V.Dot(c - v2, v1 - v2) < 0.0f)
            {
                if (V.Distance(c, v2) > r) return;
                normal = V.Normalize(c - v2);
                plane = v2;
                key |= 2;
            }
            m.Add(true, normal, plane, circle.LocalPosition, r, key, V.Dot(c - plane, normal) - r);
        }

        /// <summary>
        /// Polygon corners behind the edge's solid side and within its length, and chain vertices
        /// inside the polygon (each edge owns its V2, and the chain's first edge its V1 too).
        /// </summary>
        private static void PolygonEdge(Manifold m, PolygonShape p, XForm xf1, EdgeShape e, XForm xf2, float margin)
        {
            // One-sided: nothing when the polygon's centre is behind the edge.
            if (V.Dot(xf2.Inverse(xf1.Apply(p.Centroid)) - e.V1, e.Normal) < 0.0f) return;
            V d = e.V2 - e.V1;
            float dd = d.LengthSquared();
            for (int i = 0; i < p.Vertices.Length; ++i)
            {
                V v = xf2.Inverse(xf1.Apply(p.Vertices[i]));
                float s = V.Dot(v - e.V1, e.Normal), t = V.Dot(v - e.V1, d) / dd;
                if (s < margin && t >= 0.0f && t <= 1.0f)
                    m.Add(false, e.Normal, e.V1, p.Vertices[i], 0.0f, (uint)i, s);
            }
            // A chain vertex inside the polygon pushes on the nearest face that looks against the
            // edge's normal (so a thin board is never pushed through).
            V edgeNormal = xf2.Rot(e.Normal);
            for (int k = e.HasPrev ? 1 : 0; k < 2; ++k)
            {
                V w = k == 0 ? e.V1 : e.V2;
                V wl = xf1.Inverse(xf2.Apply(w));
                int face = -1;
                float best = float.MinValue, outside = float.MinValue;
                for (int j = 0; j < p.Vertices.Length; ++j)
                {
                    float s = V.Dot(p.Normals[j], wl - p.Vertices[j]);
                    outside = System.Math.Max(outside, s);
                    if (s > best && V.Dot(xf1.Rot(p.Normals[j]), edgeNormal) < 0.0f)
                    {
                        best = s;
                        face = j;
                    }
                }
                if (outside < 0.0f && face >= 0)
                    m.Add(true, p.Normals[face], p.Vertices[face], w, 0.0f, 0x100u | (uint)k, best);
            }
        }

        /// <summary>
        /// A circle on an edge's solid side: against the face, or against a corner the edge owns
        /// (its V2 where the chain bends away, and the chain's own ends).
        /// </summary>
        private static void CircleEdge(Manifold m, CircleShape circle, XForm xf1, EdgeShape e, XForm xf2, float margin)
        {
            V c = xf2.Inverse(xf1.Apply(circle.LocalPosition));
            float r = circle.Radius;
            if (V.Dot(c - e.V1, e.Normal) < 0.0f) return;
            V d = e.V2 - e.V1;
            float t = V.Dot(c - e.V1, d) / d.LengthSquared();
            if (t >= 0.0f && t <= 1.0f)
            {
                float s = V.Dot(c - e.V1, e.Normal) - r;
                if (s < margin) m.Add(false, e.Normal, e.V1, circle.LocalPosition, r, 0, s);
                return;
            }
            if (t < 0.0f && e.HasPrev) return;
            if (t > 1.0f && e.HasNext && V.Dot(c - e.V2, e.V3 - e.V2) >= 0.0f) return;
            V corner = t < 0.0f ? e.V1 : e.V2;
            float dist = V.Distance(c, corner);
            if (dist >= r + margin || dist == 0.0f) return;
            m.Add(false, (c - corner) / dist, corner, circle.LocalPosition, r, t < 0.0f ? 1u : 2u, dist - r);
        }
    }
}
