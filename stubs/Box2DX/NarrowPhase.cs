// Stand-in for the Box2DX physics library (a Box2D 2.0 port), written from the game's callers.
// This file covers the narrow phase: the contact manifold of a shape pair (polygon-polygon by
// separating axes and clipping, polygon-circle, and polygons or circles against one-sided edges),
// up to two points, each kept in body coordinates so the solver can re-measure it.
using Box2DX.Common;
using V = System.Numerics.Vector2;

namespace Box2DX.Collision
{
    internal class ManifoldPoint
    {
        /// <summary>The incident point (a vertex, or a circle's centre) in its own body's coordinates.</summary>
        internal V LocalPoint;
        internal uint Key;
        internal float NormalImpulse, TangentImpulse;
        internal float NormalMass, TangentMass, VelocityBias;
    }

    /// <summary>
    /// The touching points of a shape pair against one reference face (or vertex): a plane given
    /// in the reference body's coordinates, and incident points given in the other body's.
    /// </summary>
    internal class Manifold
    {
        internal bool RefIsShape1;
        internal V LocalNormal, LocalPlanePoint;
        /// <summary>Radius of the incident shape (circles); its surface lies this far inside the point.</summary>
        internal float IncRadius;
        internal ManifoldPoint[] Points = new ManifoldPoint[2];
        internal int PointCount;

        internal void AddPoint(V localPoint, uint key)
        {
            ManifoldPoint p = new ManifoldPoint();
            p.LocalPoint = localPoint;
            p.Key = key;
            Points[PointCount++] = p;
        }

        /// <summary>World normal pointing from shape 1 to shape 2, the contact point and the separation (negative when overlapping).</summary>
        internal void WorldPoint(int i, XForm xf1, XForm xf2, out V normal, out V point, out float separation)
        {
            XForm refXf = RefIsShape1 ? xf1 : xf2, incXf = RefIsShape1 ? xf2 : xf1;
            V n = refXf.Rot(LocalNormal);
            V p = incXf.Apply(Points[i].LocalPoint);
            separation = V.Dot(p - refXf.Apply(LocalPlanePoint), n) - IncRadius;
            point = p - IncRadius * n;
            normal = RefIsShape1 ? n : -n;
        }
    }

    internal static class NarrowPhase
    {
        /// <summary>Shapes of a pair are ordered polygon, circle, edge; shape 1 is the lower.</summary>
        internal static int Rank(Shape s) { return s is PolygonShape ? 0 : (s is CircleShape ? 1 : 2); }

        /// <summary>The manifold of an ordered pair, or null when they do not touch.</summary>
        internal static Manifold Shapes(Shape s1, XForm xf1, Shape s2, XForm xf2)
        {
            Manifold m = new Manifold();
            if (s1 is PolygonShape p1)
            {
                if (s2 is PolygonShape p2) Polygons(m, p1, xf1, p2, xf2);
                else if (s2 is CircleShape c2) PolygonCircle(m, p1, xf1, c2, xf2);
                else if (s2 is EdgeShape e2) PolygonEdge(m, p1, xf1, e2, xf2);
            }
            else if (s1 is CircleShape c1 && s2 is EdgeShape e)
                CircleEdge(m, c1, xf1, e, xf2);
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

            m.RefIsShape1 = !flip;
            m.LocalNormal = rp.Normals[face];
            m.LocalPlanePoint = rp.Vertices[face];
            uint faceKey = ((uint)face << 8) | (flip ? 0x10000u : 0u);
            if (V.Dot(n, a - r1) <= 0.0f) m.AddPoint(ixf.Inverse(a), faceKey | ka);
            if (V.Dot(n, b - r1) <= 0.0f) m.AddPoint(ixf.Inverse(b), faceKey | kb);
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
            m.RefIsShape1 = true;
            m.LocalNormal = normal;
            m.LocalPlanePoint = plane;
            m.IncRadius = r;
            m.AddPoint(circle.LocalPosition, key);
        }

        /// <summary>Polygon vertices behind the edge's solid side and within its length; the two deepest.</summary>
        private static void PolygonEdge(Manifold m, PolygonShape p, XForm xf1, EdgeShape e, XForm xf2)
        {
            // One-sided: nothing when the polygon's centre is behind the edge.
            V centroid = xf2.Inverse(xf1.Apply(p.Centroid));
            if (V.Dot(centroid - e.V1, e.Normal) < 0.0f) return;
            V d = e.V2 - e.V1;
            float dd = d.LengthSquared();
            int first = -1, second = -1;
            float firstS = 0.0f, secondS = 0.0f;
            for (int i = 0; i < p.Vertices.Length; ++i)
            {
                V v = xf2.Inverse(xf1.Apply(p.Vertices[i]));
                float s = V.Dot(v - e.V1, e.Normal), t = V.Dot(v - e.V1, d) / dd;
                if (s >= 0.0f || t < 0.0f || t > 1.0f) continue;
                if (first < 0 || s < firstS)
                {
                    second = first;
                    secondS = firstS;
                    first = i;
                    firstS = s;
                }
                else if (second < 0 || s < secondS)
                {
                    second = i;
                    secondS = s;
                }
            }
            m.RefIsShape1 = false;
            m.LocalNormal = e.Normal;
            m.LocalPlanePoint = e.V1;
            if (first >= 0) m.AddPoint(p.Vertices[first], (uint)first);
            if (second >= 0) m.AddPoint(p.Vertices[second], (uint)second);
        }

        /// <summary>A circle on an edge's solid side; the chain's own ends also touch at their corners.</summary>
        private static void CircleEdge(Manifold m, CircleShape circle, XForm xf1, EdgeShape e, XForm xf2)
        {
            V c = xf2.Inverse(xf1.Apply(circle.LocalPosition));
            float r = circle.Radius;
            if (V.Dot(c - e.V1, e.Normal) < 0.0f) return;
            V d = e.V2 - e.V1, normal = e.Normal, plane = e.V1;
            float t = V.Dot(c - e.V1, d) / d.LengthSquared();
            uint key = 0;
            if (t < 0.0f || t > 1.0f)
            {
                if ((t < 0.0f && e.HasPrev) || (t > 1.0f && e.HasNext)) return;
                plane = t < 0.0f ? e.V1 : e.V2;
                float dist = V.Distance(c, plane);
                if (dist >= r || dist == 0.0f) return;
                normal = (c - plane) / dist;
                key = t < 0.0f ? 1u : 2u;
            }
            else if (V.Dot(c - e.V1, e.Normal) >= r)
                return;
            m.RefIsShape1 = false;
            m.LocalNormal = normal;
            m.LocalPlanePoint = plane;
            m.IncRadius = r;
            m.AddPoint(circle.LocalPosition, key);
        }
    }
}
