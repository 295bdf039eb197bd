// Stand-in for the Box2DX physics library (a Box2D 2.0 port), written from the game's callers.
// This file covers Box2DX.Dynamics' BodyDef and Body: shapes (listed last-created first), mass
// from shapes (mass 0 means static), transform, velocities, forces and user data.
using System.Collections.Generic;
using Box2DX.Collision;
using Box2DX.Common;
using V = System.Numerics.Vector2;

namespace Box2DX.Dynamics
{
    public class BodyDef
    {
        public Vec2 Position;
        public float Angle;
        public object UserData;
        public float LinearDamping;
        public float AngularDamping;
    }

    public class Body
    {
        internal World World;
        internal XForm Xf;
        /// <summary>Centre of mass in world coordinates, and in body coordinates.</summary>
        internal V C, LocalCenter;
        internal float Angle;
        internal V LinearVelocity;
        internal float AngularVelocity;
        internal V Force;
        internal float Torque;
        internal float InvMass, InvI;
        internal float LinearDamping, AngularDamping;
        internal object UserData;
        internal Shape ShapeList;
        internal List<Joint> Joints = new List<Joint>();
        /// <summary>Bounds of all shapes; kept between steps for a static body until it changes.</summary>
        internal AABB Bounds;
        internal bool BoundsValid;

        internal Body(BodyDef def, World world)
        {
            World = world;
            Angle = def.Angle;
            C = def.Position.V;
            UserData = def.UserData;
            LinearDamping = def.LinearDamping;
            AngularDamping = def.AngularDamping;
            SynchronizeTransform();
        }

        internal bool IsStatic { get { return InvMass == 0.0f && InvI == 0.0f; } }

        internal void SynchronizeTransform()
        {
            Xf = new XForm(V.Zero, Angle);
            Xf.Position = Vec2.From(C - Xf.Rot(LocalCenter));
        }

        public Shape CreateShape(ShapeDef def)
        {
            List<Shape> shapes = Shape.Create(def, this);
            foreach (Shape s in shapes)
            {
                s.Next = ShapeList;
                ShapeList = s;
            }
            BoundsValid = false;
            return shapes.Count > 0 ? shapes[0] : null;
        }

        public void SetMassFromShapes()
        {
            float mass = 0.0f, inertia = 0.0f;
            V center = V.Zero;
            for (Shape s = ShapeList; s != null; s = s.Next)
            {
                float m, i;
                V c;
                s.ComputeMass(out m, out c, out i);
                mass += m;
                center += m * c;
                inertia += i;
            }
            if (mass > 0.0f)
            {
                center /= mass;
                inertia -= mass * center.LengthSquared();
            }
            else
                center = V.Zero;
            SetMassCenter(mass, center, inertia);
        }

        /// <summary>Mass 0 makes the body static; otherwise the given mass with no rotational inertia.</summary>
        public void SetMass(MassData massData)
        {
            SetMassCenter(massData.Mass, LocalCenter, 0.0f);
        }

        private void SetMassCenter(float mass, V localCenter, float inertia)
        {
            V origin = Xf.Position.V;
            InvMass = mass > 0.0f ? 1.0f / mass : 0.0f;
            InvI = mass > 0.0f && inertia > 0.0f ? 1.0f / inertia : 0.0f;
            LocalCenter = localCenter;
            C = origin + Xf.Rot(localCenter);
            BoundsValid = false;
            if (IsStatic)
            {
                LinearVelocity = V.Zero;
                AngularVelocity = 0.0f;
            }
        }

        public Vec2 GetPosition() { return Xf.Position; }
        public float GetAngle() { return Angle; }
        public XForm GetXForm() { return Xf; }
        public Shape GetShapeList() { return ShapeList; }
        public object GetUserData() { return UserData; }

        public Vec2 GetLinearVelocity() { return Vec2.From(LinearVelocity); }
        public float GetAngularVelocity() { return AngularVelocity; }
        public void SetLinearVelocity(Vec2 v) { LinearVelocity = v.V; }
        public void SetAngularVelocity(float w) { AngularVelocity = w; }

        /// <summary>Places the body origin at position with the given angle.</summary>
        public void SetXForm(Vec2 position, float angle)
        {
            Angle = angle;
            Xf = new XForm(position.V, angle);
            C = Xf.Apply(LocalCenter);
            BoundsValid = false;
        }

        /// <summary>A force at a world point, applied over the next step.</summary>
        public void ApplyForce(Vec2 force, Vec2 point)
        {
            if (IsStatic) return;
            Force += force.V;
            Torque += VMath.Cross(point.V - C, force.V);
        }

        /// <summary>Takes the body out of its world, as World.DestroyBody does.</summary>
        public void Dispose()
        {
            if (World != null)
                World.DestroyBody(this);
        }
    }
}
