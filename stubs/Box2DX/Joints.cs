// Stand-in for the Box2DX physics library (a Box2D 2.0 port), written from the game's callers.
// This file covers Box2DX.Dynamics' joints: JointDef and Joint, the revolute joint (point
// constraint, angle limits, motor, reaction force) and the prismatic joint (axis constraint,
// translation limits, motor), solved by sequential impulses with position correction.
using Box2DX.Common;
using V = System.Numerics.Vector2;

namespace Box2DX.Dynamics
{
    /// <summary>
    /// Box2D's joint definitions have a type, user data and a collideConnected flag, and this one
    /// has none of them. Its bodies, anchors, reference angle and the prismatic axis are internal
    /// here, where Box2D makes them public, so they can be set only through Initialize.
    /// </summary>
    public abstract class JointDef
    {
        internal Body Body1, Body2;
        internal V LocalAnchor1, LocalAnchor2;
        internal float ReferenceAngle;

        internal void SetAnchor(Body b1, Body b2, Vec2 anchor)
        {
            Body1 = b1;
            Body2 = b2;
            LocalAnchor1 = b1.Xf.Inverse(anchor.V);
            LocalAnchor2 = b2.Xf.Inverse(anchor.V);
            ReferenceAngle = b2.Angle - b1.Angle;
        }
    }

    public class RevoluteJointDef : JointDef
    {
        public bool EnableLimit;
        public float LowerAngle, UpperAngle;
        public bool EnableMotor;
        public float MotorSpeed;
        public float MaxMotorTorque;

        public void Initialize(Body b1, Body b2, Vec2 anchor) { SetAnchor(b1, b2, anchor); }
    }

    public class PrismaticJointDef : JointDef
    {
        internal V LocalAxis1;
        public bool EnableLimit;
        public float LowerTranslation, UpperTranslation;
        public bool EnableMotor;
        public float MotorSpeed;
        public float MaxMotorForce;

        /// <summary>The axis is given in world coordinates and turns with body 1.</summary>
        public void Initialize(Body b1, Body b2, Vec2 anchor, Vec2 axis)
        {
            SetAnchor(b1, b2, anchor);
            LocalAxis1 = V.Normalize(b1.Xf.InvRot(axis.V));
        }
    }

    internal enum LimitState { Inactive, AtLower, AtUpper, Equal }

    public abstract class Joint
    {
        internal const float LinearSlop = 0.005f, AngularSlop = 2.0f / 180.0f * (float)System.Math.PI;
        internal const float MaxLinearCorrection = 0.2f, MaxAngularCorrection = 8.0f / 180.0f * (float)System.Math.PI;

        internal Body Body1, Body2;
        internal V LocalAnchor1, LocalAnchor2;
        internal float ReferenceAngle;

        internal Joint(JointDef def)
        {
            Body1 = def.Body1;
            Body2 = def.Body2;
            LocalAnchor1 = def.LocalAnchor1;
            LocalAnchor2 = def.LocalAnchor2;
            ReferenceAngle = def.ReferenceAngle;
        }

        internal static V Rotate(float angle, V v)
        {
            float c = (float)System.Math.Cos(angle), s = (float)System.Math.Sin(angle);
            return new V(c * v.X - s * v.Y, s * v.X + c * v.Y);
        }

        /// <summary>Anchor offsets from each body's centre of mass, in world axes.</summary>
        internal void Arms(out V r1, out V r2)
        {
            r1 = Rotate(Body1.Angle, LocalAnchor1 - Body1.LocalCenter);
            r2 = Rotate(Body2.Angle, LocalAnchor2 - Body2.LocalCenter);
        }

        internal float Angle { get { return Body2.Angle - Body1.Angle - ReferenceAngle; } }

        internal static float Clamp(float a, float lo, float hi) { return a < lo ? lo : (a > hi ? hi : a); }

        /// <summary>Relative velocity along a row: dot(u, v2 - v1) + a2 w2 - a1 w1.</summary>
        internal float RowVelocity(V u, float a1, float a2)
        {
            return V.Dot(u, Body2.LinearVelocity - Body1.LinearVelocity) + a2 * Body2.AngularVelocity - a1 * Body1.AngularVelocity;
        }

        internal float RowMass(V u, float a1, float a2)
        {
            float k = (Body1.InvMass + Body2.InvMass) * u.LengthSquared() + Body1.InvI * a1 * a1 + Body2.InvI * a2 * a2;
            return k > 0.0f ? 1.0f / k : 0.0f;
        }

        internal void ApplyRowImpulse(V u, float a1, float a2, float lambda)
        {
            Body1.LinearVelocity -= Body1.InvMass * lambda * u;
            Body1.AngularVelocity -= Body1.InvI * lambda * a1;
            Body2.LinearVelocity += Body2.InvMass * lambda * u;
            Body2.AngularVelocity += Body2.InvI * lambda * a2;
        }

        internal void ApplyRowPosition(V u, float a1, float a2, float lambda)
        {
            Body1.C -= Body1.InvMass * lambda * u;
            Body1.Angle -= Body1.InvI * lambda * a1;
            Body2.C += Body2.InvMass * lambda * u;
            Body2.Angle += Body2.InvI * lambda * a2;
        }

        internal static LimitState NewLimitState(float value, float lower, float upper, float slop)
        {
            if (System.Math.Abs(upper - lower) < 2.0f * slop) return LimitState.Equal;
            if (value <= lower) return LimitState.AtLower;
            if (value >= upper) return LimitState.AtUpper;
            return LimitState.Inactive;
        }

        /// <summary>The limit's state for this step; its impulse is dropped when the state changes.</summary>
        internal static void UpdateLimit(bool enable, float value, float lower, float upper, float slop, ref LimitState state, ref float impulse)
        {
            LimitState next = enable ? NewLimitState(value, lower, upper, slop) : LimitState.Inactive;
            if (next != state || !enable) impulse = 0.0f;
            state = next;
        }

        internal abstract void InitVelocityConstraints(float dt);
        internal abstract void SolveVelocityConstraints(float dt);
        /// <summary>One pass of position correction; true when the error is within the slop.</summary>
        internal abstract bool SolvePositionConstraints();

        internal void Draw(DebugDraw dd)
        {
            Color color = new Color(0.5f, 0.8f, 0.8f);
            V r1, r2;
            Arms(out r1, out r2);
            dd.DrawSegment(Body1.Xf.Position, Vec2.From(Body1.C + r1), color);
            dd.DrawSegment(Vec2.From(Body1.C + r1), Vec2.From(Body2.C + r2), color);
            dd.DrawSegment(Vec2.From(Body2.C + r2), Body2.Xf.Position, color);
        }
    }

    public class RevoluteJoint : Joint
    {
        private bool _EnableLimit, _EnableMotor;
        private float _LowerAngle, _UpperAngle, _MaxMotorTorque;
        private float _MotorSpeed;
        private V _PivotImpulse;
        private float _MotorImpulse, _LimitImpulse, _AngularMass;
        private LimitState _LimitState;
        // Inverse of the 2x2 point-constraint matrix, [a b; b d], and the arms, for this step's velocity solve.
        private float _Ka, _Kb, _Kd;
        private V _R1, _R2;

        internal RevoluteJoint(RevoluteJointDef def) : base(def)
        {
            _EnableLimit = def.EnableLimit;
            _LowerAngle = def.LowerAngle;
            _UpperAngle = def.UpperAngle;
            _EnableMotor = def.EnableMotor;
            _MotorSpeed = def.MotorSpeed;
            _MaxMotorTorque = def.MaxMotorTorque;
        }

        /// <summary>Angle of body 2 relative to body 1, zero as the joint was made.</summary>
        public float JointAngle { get { return Angle; } }

        public float MotorSpeed
        {
            get { return _MotorSpeed; }
            set { _MotorSpeed = value; }
        }

        public void EnableMotor(bool flag) { _EnableMotor = flag; }
        public void SetMaxMotorTorque(float torque) { _MaxMotorTorque = torque; }

        /// <summary>The force the joint put on body 2 in the last step.</summary>
        public Vec2 GetReactionForce(float inv_dt) { return Vec2.From(inv_dt * _PivotImpulse); }

        private void PointMatrix(V r1, V r2)
        {
            float m = Body1.InvMass + Body2.InvMass, i1 = Body1.InvI, i2 = Body2.InvI;
            float a = m + i1 * r1.Y * r1.Y + i2 * r2.Y * r2.Y;
            float b = -i1 * r1.X * r1.Y - i2 * r2.X * r2.Y;
            float d = m + i1 * r1.X * r1.X + i2 * r2.X * r2.X;
            float det = a * d - b * b;
            if (det != 0.0f) det = 1.0f / det;
            _Ka = det * d;
            _Kb = -det * b;
            _Kd = det * a;
        }

        private V SolvePoint(V c) { return -new V(_Ka * c.X + _Kb * c.Y, _Kb * c.X + _Kd * c.Y); }

        private void ApplyPoint(V p, V r1, V r2, float angular)
        {
            Body1.LinearVelocity -= Body1.InvMass * p;
            Body1.AngularVelocity -= Body1.InvI * (VMath.Cross(r1, p) + angular);
            Body2.LinearVelocity += Body2.InvMass * p;
            Body2.AngularVelocity += Body2.InvI * (VMath.Cross(r2, p) + angular);
        }

        internal override void InitVelocityConstraints(float dt)
        {
            float k = Body1.InvI + Body2.InvI;
            _AngularMass = k > 0.0f ? 1.0f / k : 0.0f;
            UpdateLimit(_EnableLimit, Angle, _LowerAngle, _UpperAngle, AngularSlop, ref _LimitState, ref _LimitImpulse);
            // The motor's last impulse is warm-started only as far as the present torque allows.
            _MotorImpulse = _EnableMotor ? Clamp(_MotorImpulse, -_MaxMotorTorque * dt, _MaxMotorTorque * dt) : 0.0f;
            Arms(out _R1, out _R2);
            PointMatrix(_R1, _R2);
            ApplyPoint(_PivotImpulse, _R1, _R2, _MotorImpulse + _LimitImpulse);
        }

        internal override void SolveVelocityConstraints(float dt)
        {
            if (_EnableMotor && _LimitState != LimitState.Equal)
            {
                float cdot = Body2.AngularVelocity - Body1.AngularVelocity - _MotorSpeed;
                float old = _MotorImpulse;
                _MotorImpulse = Clamp(old - _AngularMass * cdot, -_MaxMotorTorque * dt, _MaxMotorTorque * dt);
                ApplyPoint(V.Zero, V.Zero, V.Zero, _MotorImpulse - old);
            }
            if (_LimitState != LimitState.Inactive)
            {
                float cdot = Body2.AngularVelocity - Body1.AngularVelocity;
                float old = _LimitImpulse, sum = old - _AngularMass * cdot;
                if (_LimitState == LimitState.AtLower) sum = System.Math.Max(sum, 0.0f);
                else if (_LimitState == LimitState.AtUpper) sum = System.Math.Min(sum, 0.0f);
                _LimitImpulse = sum;
                ApplyPoint(V.Zero, V.Zero, V.Zero, sum - old);
            }
            V vel = Body2.LinearVelocity + VMath.Cross(Body2.AngularVelocity, _R2) - Body1.LinearVelocity - VMath.Cross(Body1.AngularVelocity, _R1);
            V impulse = SolvePoint(vel);
            _PivotImpulse += impulse;
            ApplyPoint(impulse, _R1, _R2, 0.0f);
        }

        internal override bool SolvePositionConstraints()
        {
            float angularError = 0.0f;
            // The limit is judged on the angle now, so a joint that passed it during this step is
            // pulled back at once.
            LimitState state = _EnableLimit ? NewLimitState(Angle, _LowerAngle, _UpperAngle, AngularSlop) : LimitState.Inactive;
            if (state != LimitState.Inactive && _AngularMass > 0.0f)
            {
                float angle = Angle, c = 0.0f;
                if (state == LimitState.Equal)
                    c = Clamp(angle - _LowerAngle, -MaxAngularCorrection, MaxAngularCorrection);
                else if (state == LimitState.AtLower)
                    c = Clamp(angle - _LowerAngle + AngularSlop, -MaxAngularCorrection, 0.0f);
                else
                    c = Clamp(angle - _UpperAngle - AngularSlop, 0.0f, MaxAngularCorrection);
                angularError = System.Math.Abs(c);
                float impulse = -_AngularMass * c;
                Body1.Angle -= Body1.InvI * impulse;
                Body2.Angle += Body2.InvI * impulse;
            }
            V r1, r2;
            Arms(out r1, out r2);
            V error = Body2.C + r2 - Body1.C - r1;
            PointMatrix(r1, r2);
            V p = SolvePoint(error);
            Body1.C -= Body1.InvMass * p;
            Body1.Angle -= Body1.InvI * VMath.Cross(r1, p);
            Body2.C += Body2.InvMass * p;
            Body2.Angle += Body2.InvI * VMath.Cross(r2, p);
            return error.Length() <= LinearSlop && angularError <= AngularSlop;
        }
    }

    public class PrismaticJoint : Joint
    {
        private V _LocalAxis1;
        private bool _EnableLimit, _EnableMotor;
        private float _Lower, _Upper, _MaxMotorForce, _MotorSpeed;
        private float _PerpImpulse, _AngularImpulse, _MotorImpulse, _LimitImpulse;
        private LimitState _LimitState;
        // Rows of the current step: perpendicular, and along the axis.
        private V _Axis, _Perp;
        private float _A1, _A2, _P1, _P2, _AxialMass, _PerpMass, _AngularMass;

        internal PrismaticJoint(PrismaticJointDef def) : base(def)
        {
            _LocalAxis1 = def.LocalAxis1;
            _EnableLimit = def.EnableLimit;
            _Lower = def.LowerTranslation;
            _Upper = def.UpperTranslation;
            _EnableMotor = def.EnableMotor;
            _MotorSpeed = def.MotorSpeed;
            _MaxMotorForce = def.MaxMotorForce;
        }

        public float MotorSpeed
        {
            get { return _MotorSpeed; }
            set { _MotorSpeed = value; }
        }

        public void EnableMotor(bool flag) { _EnableMotor = flag; }

        /// <summary>Sets up the rows from the bodies' current positions; returns the translation.</summary>
        private float Rows()
        {
            V r1, r2;
            Arms(out r1, out r2);
            V d = Body2.C + r2 - Body1.C - r1;
            _Axis = Rotate(Body1.Angle, _LocalAxis1);
            _Perp = VMath.Cross(1.0f, _Axis);
            _A1 = VMath.Cross(d + r1, _Axis);
            _A2 = VMath.Cross(r2, _Axis);
            _P1 = VMath.Cross(d + r1, _Perp);
            _P2 = VMath.Cross(r2, _Perp);
            _AxialMass = RowMass(_Axis, _A1, _A2);
            _PerpMass = RowMass(_Perp, _P1, _P2);
            float k = Body1.InvI + Body2.InvI;
            _AngularMass = k > 0.0f ? 1.0f / k : 0.0f;
            return V.Dot(_Axis, d);
        }

        internal override void InitVelocityConstraints(float dt)
        {
            float translation = Rows();
            UpdateLimit(_EnableLimit, translation, _Lower, _Upper, LinearSlop, ref _LimitState, ref _LimitImpulse);
            _MotorImpulse = _EnableMotor ? Clamp(_MotorImpulse, -_MaxMotorForce * dt, _MaxMotorForce * dt) : 0.0f;
            ApplyRowImpulse(_Perp, _P1, _P2, _PerpImpulse);
            ApplyRowImpulse(V.Zero, 1.0f, 1.0f, _AngularImpulse);
            ApplyRowImpulse(_Axis, _A1, _A2, _MotorImpulse + _LimitImpulse);
        }

        internal override void SolveVelocityConstraints(float dt)
        {
            if (_EnableMotor && _LimitState != LimitState.Equal)
            {
                float old = _MotorImpulse;
                float cdot = RowVelocity(_Axis, _A1, _A2) - _MotorSpeed;
                _MotorImpulse = Clamp(old - _AxialMass * cdot, -_MaxMotorForce * dt, _MaxMotorForce * dt);
                ApplyRowImpulse(_Axis, _A1, _A2, _MotorImpulse - old);
            }
            if (_LimitState != LimitState.Inactive)
            {
                float old = _LimitImpulse, sum = old - _AxialMass * RowVelocity(_Axis, _A1, _A2);
                if (_LimitState == LimitState.AtLower) sum = System.Math.Max(sum, 0.0f);
                else if (_LimitState == LimitState.AtUpper) sum = System.Math.Min(sum, 0.0f);
                _LimitImpulse = sum;
                ApplyRowImpulse(_Axis, _A1, _A2, sum - old);
            }
            float perp = -_PerpMass * RowVelocity(_Perp, _P1, _P2);
            _PerpImpulse += perp;
            ApplyRowImpulse(_Perp, _P1, _P2, perp);
            float angular = -_AngularMass * (Body2.AngularVelocity - Body1.AngularVelocity);
            _AngularImpulse += angular;
            ApplyRowImpulse(V.Zero, 1.0f, 1.0f, angular);
        }

        internal override bool SolvePositionConstraints()
        {
            float translation = Rows();
            float linearError = 0.0f;
            LimitState state = _EnableLimit ? NewLimitState(translation, _Lower, _Upper, LinearSlop) : LimitState.Inactive;
            if (state != LimitState.Inactive)
            {
                float c;
                if (state == LimitState.Equal)
                    c = Clamp(translation - _Lower, -MaxLinearCorrection, MaxLinearCorrection);
                else if (state == LimitState.AtLower)
                    c = Clamp(translation - _Lower + LinearSlop, -MaxLinearCorrection, 0.0f);
                else
                    c = Clamp(translation - _Upper - LinearSlop, 0.0f, MaxLinearCorrection);
                linearError = System.Math.Abs(c);
                ApplyRowPosition(_Axis, _A1, _A2, -_AxialMass * c);
                Rows();
            }
            V r1, r2;
            Arms(out r1, out r2);
            float perpError = V.Dot(_Perp, Body2.C + r2 - Body1.C - r1);
            ApplyRowPosition(_Perp, _P1, _P2, -_PerpMass * Clamp(perpError, -MaxLinearCorrection, MaxLinearCorrection));
            float angularError = Angle;
            ApplyRowPosition(V.Zero, 1.0f, 1.0f, -_AngularMass * Clamp(angularError, -MaxAngularCorrection, MaxAngularCorrection));
            linearError = System.Math.Max(linearError, System.Math.Abs(perpError));
            return linearError <= LinearSlop && System.Math.Abs(angularError) <= AngularSlop;
        }
    }
}
