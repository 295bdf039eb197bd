// Stand-in for the Box2DX physics library (a Box2D 2.0 port), written from the game's callers.
// This file covers Box2DX.Dynamics' World (bodies, joints, the ground body, the time step, the
// contact listener and debug drawing), ContactListener, ContactPoint, ContactResult, DebugDraw
// and Color.
using System.Collections.Generic;
using Box2DX.Collision;
using Box2DX.Common;
using V = System.Numerics.Vector2;

namespace Box2DX.Dynamics
{
    public struct Color
    {
        public float R, G, B;

        public Color(float r, float g, float b) { R = r; G = g; B = b; }
    }

    public abstract class DebugDraw
    {
        [System.Flags]
        public enum DrawFlags
        {
            Shape = 0x0001,
            Joint = 0x0002,
        }

        public DrawFlags Flags;

        public abstract void DrawPolygon(Vec2[] vertices, int vertexCount, Color color);
        public abstract void DrawSolidPolygon(Vec2[] vertices, int vertexCount, Color color);
        public abstract void DrawCircle(Vec2 center, float radius, Color color);
        public abstract void DrawSolidCircle(Vec2 center, float radius, Vec2 axis, Color color);
        public abstract void DrawSegment(Vec2 p1, Vec2 p2, Color color);
        public abstract void DrawXForm(XForm xf);
    }

    /// <summary>A contact point as it is added, persists or is removed. Normal points from Shape1 to Shape2.</summary>
    public class ContactPoint
    {
        public Shape Shape1, Shape2;
        public Vec2 Position;
        public Vec2 Normal;
        public ContactID ID;
    }

    /// <summary>A solved contact point after a step. Normal points from Shape1 to Shape2.</summary>
    public class ContactResult
    {
        public Shape Shape1, Shape2;
        public Vec2 Position;
        public Vec2 Normal;
        public float NormalImpulse;
        public float TangentImpulse;
        public ContactID ID;
    }

    public class ContactListener
    {
        /// <summary>A contact point that was not there in the last step (sensors too).</summary>
        public virtual void Add(ContactPoint point) { }
        /// <summary>A contact point that was there in the last step too.</summary>
        public virtual void Persist(ContactPoint point) { }
        /// <summary>A contact point that is gone.</summary>
        public virtual void Remove(ContactPoint point) { }
        /// <summary>A solved point (not a sensor's) after the step.</summary>
        public virtual void Result(ContactResult point) { }
    }

    public class World
    {
        private V _Gravity;
        private List<Body> _Bodies = new List<Body>();
        private List<Joint> _Joints = new List<Joint>();
        private Body _GroundBody;
        private ContactListener _ContactListener;
        private DebugDraw _DebugDraw;
        private ContactManager _Contacts;

        /// <summary>Bodies are not limited to worldAABB and never sleep; both arguments are kept for the callers.</summary>
        public World(AABB worldAABB, Vec2 gravity, bool doSleep)
        {
            _Gravity = gravity.V;
            _Contacts = new ContactManager(this);
            _GroundBody = CreateBody(new BodyDef());
        }

        internal ContactListener ContactListener { get { return _ContactListener; } }
        internal List<Body> Bodies { get { return _Bodies; } }

        public Body GetGroundBody() { return _GroundBody; }
        public void SetContactListener(ContactListener listener) { _ContactListener = listener; }
        public void SetDebugDraw(DebugDraw debugDraw) { _DebugDraw = debugDraw; }

        public Body CreateBody(BodyDef def)
        {
            Body body = new Body(def, this);
            _Bodies.Add(body);
            return body;
        }

        /// <summary>Removes the body, its joints and its contacts.</summary>
        public void DestroyBody(Body body)
        {
            if (body.World != this) return;
            foreach (Joint j in body.Joints.ToArray())
                DestroyJoint(j);
            _Contacts.RemoveBody(body);
            _Bodies.Remove(body);
            body.World = null;
        }

        public Joint CreateJoint(JointDef def)
        {
            Joint joint = null;
            if (def is RevoluteJointDef rd) joint = new RevoluteJoint(rd);
            else if (def is PrismaticJointDef pd) joint = new PrismaticJoint(pd);
            if (joint == null) return null;
            _Joints.Add(joint);
            joint.Body1.Joints.Add(joint);
            joint.Body2.Joints.Add(joint);
            return joint;
        }

        private void DestroyJoint(Joint joint)
        {
            _Joints.Remove(joint);
            joint.Body1.Joints.Remove(joint);
            joint.Body2.Joints.Remove(joint);
        }

        /// <summary>Advances the world by dt (nothing moves when dt is 0), then draws when a DebugDraw is set.</summary>
        public void Step(float dt, int velocityIterations, int positionIterations)
        {
            if (dt > 0.0f)
                Solve(dt, velocityIterations, positionIterations);
            if (_DebugDraw != null)
                Draw();
        }

        private void Solve(float dt, int velocityIterations, int positionIterations)
        {
            _Contacts.Collide(dt);

            foreach (Body b in _Bodies)
            {
                if (b.IsStatic) continue;
                b.LinearVelocity += dt * (_Gravity + b.InvMass * b.Force);
                b.AngularVelocity += dt * b.InvI * b.Torque;
                b.LinearVelocity *= Joint.Clamp(1.0f - dt * b.LinearDamping, 0.0f, 1.0f);
                b.AngularVelocity *= Joint.Clamp(1.0f - dt * b.AngularDamping, 0.0f, 1.0f);
            }

            _Contacts.InitVelocityConstraints(dt);
            foreach (Joint j in _Joints)
                j.InitVelocityConstraints(dt);
            for (int i = 0; i < velocityIterations; ++i)
            {
                foreach (Joint j in _Joints)
                    j.SolveVelocityConstraints(dt);
                _Contacts.SolveVelocityConstraints();
            }

            foreach (Body b in _Bodies)
            {
                if (b.IsStatic) continue;
                // Like Box2D, a body moves at most 2 units and a quarter turn in one step.
                V move = dt * b.LinearVelocity;
                if (move.LengthSquared() > 4.0f) b.LinearVelocity *= 2.0f / move.Length();
                float turn = dt * b.AngularVelocity;
                if (turn * turn > 0.25f * (float)(System.Math.PI * System.Math.PI)) b.AngularVelocity *= 0.5f * (float)System.Math.PI / System.Math.Abs(turn);
                b.C += dt * b.LinearVelocity;
                b.Angle += dt * b.AngularVelocity;
            }

            for (int i = 0; i < positionIterations; ++i)
            {
                bool contactsOk = _Contacts.SolvePositionConstraints();
                bool jointsOk = true;
                foreach (Joint j in _Joints)
                    jointsOk &= j.SolvePositionConstraints();
                if (contactsOk && jointsOk) break;
            }

            foreach (Body b in _Bodies)
            {
                b.SynchronizeTransform();
                b.Force = V.Zero;
                b.Torque = 0.0f;
            }

            _Contacts.Report();
        }

        private void Draw()
        {
            if ((_DebugDraw.Flags & DebugDraw.DrawFlags.Shape) != 0)
            {
                foreach (Body b in _Bodies)
                {
                    Color color = b.IsStatic ? new Color(0.5f, 0.9f, 0.5f) : new Color(0.9f, 0.9f, 0.9f);
                    for (Shape s = b.ShapeList; s != null; s = s.Next)
                        s.Draw(_DebugDraw, b.Xf, s.IsSensor ? new Color(0.9f, 0.6f, 0.3f) : color);
                }
            }
            if ((_DebugDraw.Flags & DebugDraw.DrawFlags.Joint) != 0)
            {
                foreach (Joint j in _Joints)
                    j.Draw(_DebugDraw);
            }
        }

        /// <summary>Drops every body, joint and contact.</summary>
        public void Dispose()
        {
            foreach (Body b in _Bodies) b.World = null;
            _Bodies.Clear();
            _Joints.Clear();
            _Contacts = new ContactManager(this);
        }
    }
}
