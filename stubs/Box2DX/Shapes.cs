// Stand-in for the Box2DX physics library (a Box2D 2.0 port), written from the game's callers.
// This file covers Box2DX.Collision's definitions and shapes: AABB, FilterData, ShapeDef with
// PolygonDef, CircleDef and EdgeChainDef, MassData, ContactID, and Shape (polygon, circle and
// one-sided edge) with its mass, bounds, point test and debug drawing.
using System.Collections.Generic;
using Box2DX.Common;
using Box2DX.Dynamics;
using V = System.Numerics.Vector2;

namespace Box2DX.Collision
{
    public struct AABB
    {
        public Vec2 LowerBound, UpperBound;

        internal bool Overlaps(ref AABB b)
        {
            return LowerBound.X <= b.UpperBound.X && b.LowerBound.X <= UpperBound.X
                && LowerBound.Y <= b.UpperBound.Y && b.LowerBound.Y <= UpperBound.Y;
        }
    }

    public struct FilterData
    {
        public ushort CategoryBits;
        public ushort MaskBits;
        public short GroupIndex;
    }

    public struct MassData
    {
        public float Mass;
    }

    /// <summary>Names a contact point by the features that made it, so it can be matched from step to step.</summary>
    public struct ContactID
    {
        internal uint Key;
    }

    public abstract class ShapeDef
    {
        public float Density = 0.0f;
        public float Friction = 0.2f;
        public float Restitution = 0.0f;
        public bool IsSensor = false;
        public object UserData;
        public FilterData Filter;

        protected ShapeDef()
        {
            Filter.CategoryBits = 0x0001;
            Filter.MaskBits = 0xFFFF;
            Filter.GroupIndex = 0;
        }
    }

    public class PolygonDef : ShapeDef
    {
        public int VertexCount;
        /// <summary>Counter-clockwise, at most eight.</summary>
        public Vec2[] Vertices = new Vec2[8];

        public void SetAsBox(float hx, float hy)
        {
            SetAsBox(hx, hy, Vec2.Zero, 0.0f);
        }

        public void SetAsBox(float hx, float hy, Vec2 center, float angle)
        {
            XForm xf = new XForm(center.V, angle);
            VertexCount = 4;
            Vertices[0] = Vec2.From(xf.Apply(new V(-hx, -hy)));
            Vertices[1] = Vec2.From(xf.Apply(new V(hx, -hy)));
            Vertices[2] = Vec2.From(xf.Apply(new V(hx, hy)));
            Vertices[3] = Vec2.From(xf.Apply(new V(-hx, hy)));
        }
    }

    public class CircleDef : ShapeDef
    {
        public float Radius = 1.0f;
        public Vec2 LocalPosition;
    }

    /// <summary>A chain of one-sided static edges; each edge's solid side faces (d.y, -d.x) for d = v[i+1] - v[i].</summary>
    public class EdgeChainDef : ShapeDef
    {
        public int VertexCount;
        public Vec2[] Vertices;
        public bool IsALoop;
    }

    public abstract class Shape
    {
        public float Friction;
        internal float Restitution, Density;
        internal bool IsSensor;
        internal FilterData Filter;
        internal object UserData;
        internal Body Body;
        internal Shape Next;
        internal int Id;
        internal AABB Bounds;

        private static int _NextId;

        internal Shape(ShapeDef def, Body body)
        {
            Friction = def.Friction;
            Restitution = def.Restitution;
            Density = def.Density;
            IsSensor = def.IsSensor;
            Filter = def.Filter;
            UserData = def.UserData;
            Body = body;
            Id = ++_NextId;
        }

        public Shape GetNext() { return Next; }
        public Body GetBody() { return Body; }
        public object GetUserData() { return UserData; }

        public abstract void ComputeAABB(out AABB aabb, XForm xf);
        public abstract bool TestPoint(XForm xf, Vec2 p);

        /// <summary>Mass, centre and rotational inertia about the body origin, all in body coordinates.</summary>
        internal abstract void ComputeMass(out float mass, out V center, out float inertia);
        internal abstract void Draw(DebugDraw dd, XForm xf, Color color);

        internal static AABB MakeAABB(V lo, V hi)
        {
            AABB b;
            b.LowerBound = Vec2.From(lo);
            b.UpperBound = Vec2.From(hi);
            return b;
        }

        /// <summary>Builds the shapes a definition describes (an edge chain gives one shape per edge).</summary>
        internal static List<Shape> Create(ShapeDef def, Body body)
        {
            List<Shape> shapes = new List<Shape>();
            if (def is PolygonDef pd)
                shapes.Add(new PolygonShape(pd, body));
            else if (def is CircleDef cd)
                shapes.Add(new CircleShape(cd, body));
            else if (def is EdgeChainDef ed)
            {
                // A vertex repeating the one before it would make an edge of no length: it is skipped.
                List<V> v = new List<V>();
                for (int i = 0; i < ed.VertexCount; ++i)
                    if (v.Count == 0 || V.DistanceSquared(v[v.Count - 1], ed.Vertices[i].V) > 1e-12f)
                        v.Add(ed.Vertices[i].V);
                int n = v.Count, edges = ed.IsALoop ? n : n - 1;
                for (int i = 0; i < edges; ++i)
                {
                    EdgeShape e = new EdgeShape(ed, body, v[i], v[(i + 1) % n]);
                    e.HasPrev = ed.IsALoop || i > 0;
                    e.HasNext = ed.IsALoop || i < edges - 1;
                    if (e.HasNext) e.V3 = v[(i + 2) % n];
                    shapes.Add(e);
                }
            }
            return shapes;
        }
    }

    internal class PolygonShape : Shape
    {
        internal V[] Vertices, Normals;
        internal V Centroid;

        internal PolygonShape(PolygonDef def, Body body) : base(def, body)
        {
            int n = def.VertexCount;
            Vertices = new V[n];
            Normals = new V[n];
            for (int i = 0; i < n; ++i)
                Vertices[i] = def.Vertices[i].V;
            for (int i = 0; i < n; ++i)
                Normals[i] = V.Normalize(VMath.Right(Vertices[(i + 1) % n] - Vertices[i]));
            float mass;
            float inertia;
            ComputeAreaCentroid(1.0f, out mass, out Centroid, out inertia);
        }

        private void ComputeAreaCentroid(float density, out float mass, out V center, out float inertia)
        {
            // Fan of triangles from the vertex average; each triangle (ref, ref + a, ref + b) has
            // area cross(a, b) / 2, centroid ref + (a + b) / 3 and polar moment about ref
            // area * (a.a + a.b + b.b) / 6.
            V refPt = V.Zero;
            foreach (V v in Vertices) refPt += v;
            refPt /= Vertices.Length;
            float area = 0.0f, moment = 0.0f;
            V c = V.Zero;
            for (int i = 0; i < Vertices.Length; ++i)
            {
                V a = Vertices[i] - refPt, b = Vertices[(i + 1) % Vertices.Length] - refPt;
                float triArea = 0.5f * VMath.Cross(a, b);
                area += triArea;
                c += triArea * (a + b) / 3.0f;
                moment += triArea * (V.Dot(a, a) + V.Dot(a, b) + V.Dot(b, b)) / 6.0f;
            }
            c /= area;
            mass = density * area;
            center = refPt + c;
            // Move the moment from the reference point to the centroid, then to the body origin.
            inertia = density * moment - mass * c.LengthSquared() + mass * center.LengthSquared();
        }

        internal override void ComputeMass(out float mass, out V center, out float inertia)
        {
            ComputeAreaCentroid(Density, out mass, out center, out inertia);
        }

        public override void ComputeAABB(out AABB aabb, XForm xf)
        {
            V lo = xf.Apply(Vertices[0]), hi = lo;
            for (int i = 1; i < Vertices.Length; ++i)
            {
                V p = xf.Apply(Vertices[i]);
                lo = V.Min(lo, p);
                hi = V.Max(hi, p);
            }
            aabb = MakeAABB(lo, hi);
        }

        public override bool TestPoint(XForm xf, Vec2 p)
        {
            V local = xf.Inverse(p.V);
            for (int i = 0; i < Vertices.Length; ++i)
                if (V.Dot(Normals[i], local - Vertices[i]) > 0.0f)
                    return false;
            return true;
        }

        internal override void Draw(DebugDraw dd, XForm xf, Color color)
        {
            Vec2[] w = new Vec2[Vertices.Length];
            for (int i = 0; i < w.Length; ++i)
                w[i] = Vec2.From(xf.Apply(Vertices[i]));
            dd.DrawSolidPolygon(w, w.Length, color);
        }
    }

    internal class CircleShape : Shape
    {
        internal V LocalPosition;
        internal float Radius;

        internal CircleShape(CircleDef def, Body body) : base(def, body)
        {
            LocalPosition = def.LocalPosition.V;
            Radius = def.Radius;
        }

        internal override void ComputeMass(out float mass, out V center, out float inertia)
        {
            mass = Density * (float)System.Math.PI * Radius * Radius;
            center = LocalPosition;
            inertia = mass * (0.5f * Radius * Radius + LocalPosition.LengthSquared());
        }

        public override void ComputeAABB(out AABB aabb, XForm xf)
        {
            V p = xf.Apply(LocalPosition);
            aabb = MakeAABB(p - new V(Radius), p + new V(Radius));
        }

        public override bool TestPoint(XForm xf, Vec2 p)
        {
            return V.DistanceSquared(xf.Apply(LocalPosition), p.V) <= Radius * Radius;
        }

        internal override void Draw(DebugDraw dd, XForm xf, Color color)
        {
            dd.DrawSolidCircle(Vec2.From(xf.Apply(LocalPosition)), Radius, Vec2.From(xf.Rot(V.UnitX)), color);
        }
    }

    /// <summary>One edge of a chain: massless, solid on the side of its normal only.</summary>
    internal class EdgeShape : Shape
    {
        internal V V1, V2, Normal;
        /// <summary>Whether a neighbouring edge of the chain joins at V1 / V2, and the far end V3 of the next one.</summary>
        internal bool HasPrev, HasNext;
        internal V V3;

        internal EdgeShape(ShapeDef def, Body body, V v1, V v2) : base(def, body)
        {
            V1 = v1;
            V2 = v2;
            Normal = V.Normalize(VMath.Right(v2 - v1));
        }

        internal override void ComputeMass(out float mass, out V center, out float inertia)
        {
            mass = 0.0f;
            center = 0.5f * (V1 + V2);
            inertia = 0.0f;
        }

        public override void ComputeAABB(out AABB aabb, XForm xf)
        {
            V a = xf.Apply(V1), b = xf.Apply(V2);
            aabb = MakeAABB(V.Min(a, b), V.Max(a, b));
        }

        public override bool TestPoint(XForm xf, Vec2 p) { return false; }

        internal override void Draw(DebugDraw dd, XForm xf, Color color)
        {
            dd.DrawSegment(Vec2.From(xf.Apply(V1)), Vec2.From(xf.Apply(V2)), color);
        }
    }
}
