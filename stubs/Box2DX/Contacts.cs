// Stand-in for the Box2DX physics library (a Box2D 2.0 port), written from the game's callers.
// This file covers the world's contacts: finding touching shape pairs (a plain bounding-box
// test), filtering them by category, mask and group, telling the ContactListener of added,
// persisting and removed points, solving them by sequential impulses with friction, restitution
// and position correction, and reporting each solved point's result. The listener hears only of
// touching points; near (speculative) points are solved but not reported unless they push.
using System.Collections.Generic;
using Box2DX.Collision;
using Box2DX.Common;
using V = System.Numerics.Vector2;

namespace Box2DX.Dynamics
{
    internal class Contact
    {
        internal Shape Shape1, Shape2;
        internal Manifold Manifold;
        internal float Friction, Restitution;
        /// <summary>Each point's world normal (shape 1 to shape 2) and arms from the centres, for this step's velocity solve.</summary>
        internal V[] Normals = new V[2], R1 = new V[2], R2 = new V[2];

        internal Body Body1 { get { return Shape1.Body; } }
        internal Body Body2 { get { return Shape2.Body; } }
        internal bool Solid { get { return !Shape1.IsSensor && !Shape2.IsSensor; } }
    }

    internal class ContactManager
    {
        private const float Baumgarte = 0.2f, LinearSlop = 0.005f, MaxLinearCorrection = 0.2f;
        /// <summary>Approach speeds below this bounce not at all.</summary>
        private const float VelocityThreshold = 1.0f;

        private World _World;
        private Dictionary<long, Contact> _Contacts = new Dictionary<long, Contact>();
        private List<Contact> _Solving = new List<Contact>();

        internal ContactManager(World world) { _World = world; }

        private static bool ShouldCollide(FilterData f1, FilterData f2)
        {
            if (f1.GroupIndex == f2.GroupIndex && f1.GroupIndex != 0)
                return f1.GroupIndex > 0;
            return (f1.MaskBits & f2.CategoryBits) != 0 && (f1.CategoryBits & f2.MaskBits) != 0;
        }

        /// <summary>
        /// Any joint between the two bodies keeps their shapes from colliding, as if every joint
        /// had collideConnected set to false. In Box2D, a joint with that flag set still lets its
        /// bodies collide.
        /// </summary>
        private static bool Joined(Body b1, Body b2)
        {
            foreach (Joint j in b1.Joints)
                if (j.Body1 == b2 || j.Body2 == b2)
                    return true;
            return false;
        }

        private static long Key(Shape s1, Shape s2) { return ((long)s1.Id << 32) | (uint)s2.Id; }

        /// <summary>
        /// Only the shapes, position, normal and id are filled in, and the separation computed here
        /// goes unused. Box2D's ContactPoint also carries the separation, relative velocity,
        /// friction and restitution, which this stub leaves at their defaults.
        /// </summary>
        private ContactPoint MakePoint(Contact c, int i)
        {
            ContactPoint cp = new ContactPoint();
            V normal, point;
            float separation;
            c.Manifold.Points[i].World(c.Body1.Xf, c.Body2.Xf, out normal, out point, out separation);
            cp.Shape1 = c.Shape1;
            cp.Shape2 = c.Shape2;
            cp.Position = Vec2.From(point);
            cp.Normal = Vec2.From(normal);
            cp.ID.Key = c.Manifold.Points[i].Key;
            return cp;
        }

        private void RemovePoints(Contact c, Manifold keep)
        {
            ContactListener listener = _World.ContactListener;
            if (listener == null) return;
            for (int i = 0; i < c.Manifold.PointCount; ++i)
            {
                bool kept = false;
                for (int k = 0; keep != null && k < keep.PointCount; ++k)
                    kept |= keep.Points[k].Key == c.Manifold.Points[i].Key && keep.Points[k].Touching;
                if (!kept && c.Manifold.Points[i].Touching) listener.Remove(MakePoint(c, i));
            }
        }

        /// <summary>How far any point of the body may move in a step of dt.</summary>
        private static float Reach(Body b, float dt)
        {
            if (b.IsStatic) return 0.0f;
            float extent = 0.5f * (b.Bounds.UpperBound.V - b.Bounds.LowerBound.V).Length();
            return dt * (b.LinearVelocity.Length() + System.Math.Abs(b.AngularVelocity) * extent);
        }

        /// <summary>Finds this step's touching pairs and tells the listener what changed.</summary>
        internal void Collide(float dt)
        {
            List<Body> bodies = _World.Bodies;
            foreach (Body b in bodies)
            {
                if (b.IsStatic && b.BoundsValid) continue;
                for (Shape s = b.ShapeList; s != null; s = s.Next)
                {
                    s.ComputeAABB(out s.Bounds, b.Xf);
                    if (s == b.ShapeList) b.Bounds = s.Bounds;
                    b.Bounds.LowerBound = Vec2.From(V.Min(b.Bounds.LowerBound.V, s.Bounds.LowerBound.V));
                    b.Bounds.UpperBound = Vec2.From(V.Max(b.Bounds.UpperBound.V, s.Bounds.UpperBound.V));
                }
                b.BoundsValid = true;
            }

            Dictionary<long, Contact> found = new Dictionary<long, Contact>();
            _Solving.Clear();
            for (int i = 0; i < bodies.Count; ++i)
            {
                for (int j = i + 1; j < bodies.Count; ++j)
                {
                    Body b1 = bodies[i], b2 = bodies[j];
                    if ((b1.IsStatic && b2.IsStatic) || b1.ShapeList == null || b2.ShapeList == null) continue;
                    float margin = Reach(b1, dt) + Reach(b2, dt);
                    if (!Grown(b1.Bounds, margin).Overlaps(ref b2.Bounds) || Joined(b1, b2)) continue;
                    for (Shape sa = b1.ShapeList; sa != null; sa = sa.Next)
                    {
                        for (Shape sb = b2.ShapeList; sb != null; sb = sb.Next)
                        {
                            if (!ShouldCollide(sa.Filter, sb.Filter) || !Grown(sa.Bounds, margin).Overlaps(ref sb.Bounds)) continue;
                            bool swap = NarrowPhase.Rank(sb) < NarrowPhase.Rank(sa);
                            Shape s1 = swap ? sb : sa, s2 = swap ? sa : sb;
                            Manifold m = NarrowPhase.Shapes(s1, s1.Body.Xf, s2, s2.Body.Xf, margin);
                            if (m != null) found[Key(s1, s2)] = Update(s1, s2, m);
                        }
                    }
                }
            }

            foreach (KeyValuePair<long, Contact> old in _Contacts)
                if (!found.ContainsKey(old.Key))
                    RemovePoints(old.Value, null);
            _Contacts = found;
        }

        /// <summary>Takes the new manifold, carrying the impulses of points that persist (for warm starting).</summary>
        private Contact Update(Shape s1, Shape s2, Manifold m)
        {
            Contact c;
            bool existed = _Contacts.TryGetValue(Key(s1, s2), out c);
            if (existed)
                RemovePoints(c, m);
            else
            {
                c = new Contact();
                c.Shape1 = s1;
                c.Shape2 = s2;
            }
            ContactListener listener = _World.ContactListener;
            Manifold old = c.Manifold;
            c.Manifold = m;
            for (int i = 0; i < m.PointCount; ++i)
            {
                bool wasTouching = false;
                for (int k = 0; old != null && k < old.PointCount; ++k)
                {
                    if (old.Points[k].Key != m.Points[i].Key) continue;
                    m.Points[i].NormalImpulse = old.Points[k].NormalImpulse;
                    m.Points[i].TangentImpulse = old.Points[k].TangentImpulse;
                    wasTouching = old.Points[k].Touching;
                }
                if (listener == null || !m.Points[i].Touching) continue;
                if (wasTouching) listener.Persist(MakePoint(c, i));
                else listener.Add(MakePoint(c, i));
            }
            if (c.Solid) _Solving.Add(c);
            return c;
        }

        /// <summary>Drops the body's contacts, telling the listener their points are gone.</summary>
        internal void RemoveBody(Body body)
        {
            List<long> gone = new List<long>();
            foreach (KeyValuePair<long, Contact> kv in _Contacts)
            {
                if (kv.Value.Body1 != body && kv.Value.Body2 != body) continue;
                RemovePoints(kv.Value, null);
                gone.Add(kv.Key);
            }
            foreach (long k in gone)
                _Contacts.Remove(k);
            _Solving.RemoveAll(c => c.Body1 == body || c.Body2 == body);
        }

        private static void Apply(Contact c, int i, V impulse)
        {
            Body b1 = c.Body1, b2 = c.Body2;
            b1.LinearVelocity -= b1.InvMass * impulse;
            b1.AngularVelocity -= b1.InvI * VMath.Cross(c.R1[i], impulse);
            b2.LinearVelocity += b2.InvMass * impulse;
            b2.AngularVelocity += b2.InvI * VMath.Cross(c.R2[i], impulse);
        }

        private static V RelativeVelocity(Contact c, int i)
        {
            Body b1 = c.Body1, b2 = c.Body2;
            return b2.LinearVelocity + VMath.Cross(b2.AngularVelocity, c.R2[i]) - b1.LinearVelocity - VMath.Cross(b1.AngularVelocity, c.R1[i]);
        }

        private static float EffectiveMass(Body b1, Body b2, V r1, V r2, V dir)
        {
            float rn1 = VMath.Cross(r1, dir), rn2 = VMath.Cross(r2, dir);
            float k = b1.InvMass + b2.InvMass + b1.InvI * rn1 * rn1 + b2.InvI * rn2 * rn2;
            return k > 0.0f ? 1.0f / k : 0.0f;
        }

        /// <summary>Sets up each point's masses and bounce and applies last step's impulses.</summary>
        internal void InitVelocityConstraints(float dt)
        {
            foreach (Contact c in _Solving)
            {
                Body b1 = c.Body1, b2 = c.Body2;
                c.Friction = (float)System.Math.Sqrt(c.Shape1.Friction * c.Shape2.Friction);
                c.Restitution = System.Math.Max(c.Shape1.Restitution, c.Shape2.Restitution);
                for (int i = 0; i < c.Manifold.PointCount; ++i)
                {
                    ManifoldPoint mp = c.Manifold.Points[i];
                    V point;
                    float separation;
                    mp.World(b1.Xf, b2.Xf, out c.Normals[i], out point, out separation);
                    V normal = c.Normals[i], tangent = VMath.Right(normal);
                    c.R1[i] = point - b1.C;
                    c.R2[i] = point - b2.C;
                    mp.NormalMass = EffectiveMass(b1, b2, c.R1[i], c.R2[i], normal);
                    mp.TangentMass = EffectiveMass(b1, b2, c.R1[i], c.R2[i], tangent);
                    // A point still apart may close its gap this step and no more; a touching one bounces.
                    float vn = V.Dot(RelativeVelocity(c, i), normal);
                    if (separation > 0.0f)
                        mp.VelocityBias = -separation / dt;
                    else
                        mp.VelocityBias = vn < -VelocityThreshold ? -c.Restitution * vn : 0.0f;
                    Apply(c, i, mp.NormalImpulse * normal + mp.TangentImpulse * tangent);
                }
            }
        }

        internal void SolveVelocityConstraints()
        {
            foreach (Contact c in _Solving)
            {
                for (int i = 0; i < c.Manifold.PointCount; ++i)
                {
                    ManifoldPoint mp = c.Manifold.Points[i];
                    V normal = c.Normals[i], tangent = VMath.Right(normal);
                    V dv = RelativeVelocity(c, i);
                    float maxFriction = c.Friction * mp.NormalImpulse;
                    float old = mp.TangentImpulse;
                    mp.TangentImpulse = Joint.Clamp(old - mp.TangentMass * V.Dot(dv, tangent), -maxFriction, maxFriction);
                    Apply(c, i, (mp.TangentImpulse - old) * tangent);

                    dv = RelativeVelocity(c, i);
                    old = mp.NormalImpulse;
                    mp.NormalImpulse = System.Math.Max(old - mp.NormalMass * (V.Dot(dv, normal) - mp.VelocityBias), 0.0f);
                    Apply(c, i, (mp.NormalImpulse - old) * normal);
                }
            }
        }

        /// <summary>The body's transform from its current centre and angle, during the solve.</summary>
        private static XForm Current(Body b)
        {
            XForm xf = new XForm(V.Zero, b.Angle);
            xf.Position = Vec2.From(b.C - xf.Rot(b.LocalCenter));
            return xf;
        }

        /// <summary>One pass pushing overlapping shapes apart; true when no point is deeper than the slop allows.</summary>
        internal bool SolvePositionConstraints()
        {
            float minSeparation = 0.0f;
            foreach (Contact c in _Solving)
            {
                Body b1 = c.Body1, b2 = c.Body2;
                for (int i = 0; i < c.Manifold.PointCount; ++i)
                {
                    V normal, point;
                    float separation;
                    c.Manifold.Points[i].World(Current(b1), Current(b2), out normal, out point, out separation);
                    minSeparation = System.Math.Min(minSeparation, separation);
                    V r1 = point - b1.C, r2 = point - b2.C;
                    float correction = Joint.Clamp(Baumgarte * (separation + LinearSlop), -MaxLinearCorrection, 0.0f);
                    V p = -EffectiveMass(b1, b2, r1, r2, normal) * correction * normal;
                    b1.C -= b1.InvMass * p;
                    b1.Angle -= b1.InvI * VMath.Cross(r1, p);
                    b2.C += b2.InvMass * p;
                    b2.Angle += b2.InvI * VMath.Cross(r2, p);
                }
            }
            return minSeparation >= -1.5f * LinearSlop;
        }

        private static AABB Grown(AABB b, float margin)
        {
            b.LowerBound = Vec2.From(b.LowerBound.V - new V(margin));
            b.UpperBound = Vec2.From(b.UpperBound.V + new V(margin));
            return b;
        }

        /// <summary>Tells the listener each solved point's result (touching points, and near ones that pushed).</summary>
        internal void Report()
        {
            ContactListener listener = _World.ContactListener;
            if (listener == null) return;
            foreach (Contact c in _Solving)
            {
                for (int i = 0; i < c.Manifold.PointCount; ++i)
                {
                    if (!c.Manifold.Points[i].Touching && c.Manifold.Points[i].NormalImpulse == 0.0f) continue;
                    ContactPoint cp = MakePoint(c, i);
                    ContactResult r = new ContactResult();
                    r.Shape1 = c.Shape1;
                    r.Shape2 = c.Shape2;
                    r.Position = cp.Position;
                    r.Normal = cp.Normal;
                    r.NormalImpulse = c.Manifold.Points[i].NormalImpulse;
                    r.TangentImpulse = c.Manifold.Points[i].TangentImpulse;
                    r.ID = cp.ID;
                    listener.Result(r);
                }
            }
        }
    }
}
