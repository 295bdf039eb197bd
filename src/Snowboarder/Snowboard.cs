/*
 * Builds the board as one Box2D body from five shapes: a flat deck, a rounded cap at each end, and
 * a short lip angled up 25° past each end. All shapes share density, zero friction, restitution
 * and the collision filter. setFriction later changes only the two lips' friction, giving the end
 * facing the direction of travel the head value and the other end the tail value.
 */
using Microsoft.Xna.Framework;

using Box2DX.Dynamics;
using Box2DX.Collision;
using Box2DX.Common;
using Elnevo;
using Elnevo.Physics;
using Elnevo.Graphics;
using Elnevo.Utilities;

namespace Snowboarder
{
    class Snowboard
    {
        private World _World;
        private Body _Body;
        private Shape _RightLipShape;
        private Shape _LeftLipShape;

        /// <summary>
        /// length and width are full sizes, but the Box2D calls take half-extents. A board 2 long
        /// and 0.2 wide therefore gets a deck reaching ±1 by ±0.1.
        /// </summary>
        public Snowboard(World world, Vector2 pos, float length, float width, float density)
        {
            _World = world;

            PolygonDef SnowboardShapeDef = new PolygonDef();
            SnowboardShapeDef.SetAsBox(length * 0.5f, width * 0.5f, Box2DHelpers.Vector2ToVec2(Vector2.Zero), 0);
            SnowboardShapeDef.Density = density;
            SnowboardShapeDef.Friction = 0.0f;
            SnowboardShapeDef.Restitution = PhysicsConstants.SnowboardRestitution;
            SnowboardShapeDef.Filter.CategoryBits = (ushort)PhysicsCategories.BoarderBoard;
            // The board collides only with the ground, triggers and catapults; every shape below
            // repeats the same filter so no part of the board passes through what the deck hits.
            SnowboardShapeDef.Filter.MaskBits = (ushort)(PhysicsCategories.Ground | PhysicsCategories.Trigger | PhysicsCategories.Catapult);

            CircleDef TailCircleDef = new CircleDef();
            // The end circles have radius 0.51 × width, a little more than the deck's
            // half-thickness, and sit 0.01 below the centre line. Their rounded edge therefore
            // reaches just below the deck's underside.
            TailCircleDef.Radius = width * 0.51f;
            TailCircleDef.LocalPosition.Set(-length * 0.5f, -0.01f);
            TailCircleDef.Density = density;
            TailCircleDef.Friction = 0.0f;
            TailCircleDef.Restitution = PhysicsConstants.SnowboardRestitution;
            TailCircleDef.Filter.CategoryBits = (ushort)PhysicsCategories.BoarderBoard;
            TailCircleDef.Filter.MaskBits = (ushort)(PhysicsCategories.Ground | PhysicsCategories.Trigger | PhysicsCategories.Catapult);

            // head
            CircleDef HeadCircleDef = new CircleDef();
            HeadCircleDef.Radius = width * 0.51f;
            HeadCircleDef.LocalPosition.Set(length * 0.5f, -0.01f);
            HeadCircleDef.Density = density;
            HeadCircleDef.Friction = 0.0f;
            HeadCircleDef.Restitution = PhysicsConstants.SnowboardRestitution;
            HeadCircleDef.Filter.CategoryBits = (ushort)PhysicsCategories.BoarderBoard;
            HeadCircleDef.Filter.MaskBits = (ushort)(PhysicsCategories.Ground | PhysicsCategories.Trigger | PhysicsCategories.Catapult);

            float angle = MathHelper.ToRadians(25);
            float right_lipLengthScale = 0.25f;

            PolygonDef RightLipShapeDef = new PolygonDef();
            // Each lip is a quarter of the board long and is placed so its inner end meets the
            // board end. For length 2, the half-length is 0.25, so the centre lands at (1 +
            // cos25°·0.25, sin25°·0.25) ≈ (1.23, 0.11).
            RightLipShapeDef.SetAsBox(length * right_lipLengthScale * 0.5f, width * 0.5f,
                new Vec2(length * 0.5f + (float)System.Math.Cos(angle) * (length * right_lipLengthScale * 0.5f), (float)System.Math.Sin(angle) * (length * right_lipLengthScale * 0.5f)),
                angle);
            RightLipShapeDef.Density = density;
            RightLipShapeDef.Friction = 0.0f;
            RightLipShapeDef.Restitution = PhysicsConstants.SnowboardRestitution;
            RightLipShapeDef.Filter.CategoryBits = (ushort)PhysicsCategories.BoarderBoard;
            RightLipShapeDef.Filter.MaskBits = (ushort)(PhysicsCategories.Ground | PhysicsCategories.Trigger | PhysicsCategories.Catapult);

            float left_lipLengthScale = 0.25f;

            PolygonDef LeftLipShapeDef = new PolygonDef();
            // Mirror image of the right lip: its centre is at negative x and it is rotated by
            // -25°, so it also tilts upward.
            LeftLipShapeDef.SetAsBox(length * left_lipLengthScale * 0.5f, width * 0.5f,
                new Vec2(-length * 0.5f - (float)System.Math.Cos(angle) * (length * left_lipLengthScale * 0.5f), (float)System.Math.Sin(angle) * (length * left_lipLengthScale * 0.5f)),
                -angle);
            LeftLipShapeDef.Density = density;
            LeftLipShapeDef.Friction = 0.0f;
            LeftLipShapeDef.Restitution = PhysicsConstants.SnowboardRestitution;
            LeftLipShapeDef.Filter.CategoryBits = (ushort)PhysicsCategories.BoarderBoard;
            LeftLipShapeDef.Filter.MaskBits = (ushort)(PhysicsCategories.Ground | PhysicsCategories.Trigger | PhysicsCategories.Catapult);

            BodyDef BodyDef = new BodyDef();
            BodyDef.Position.Set(pos.X, pos.Y);
            BodyDef.Angle = 0.0f;
            // Storing this object as user data lets code holding the body get back to the
            // Snowboard.
            BodyDef.UserData = this;
            BodyDef.LinearDamping = PhysicsConstants.RagdollLinearDamping;
            BodyDef.AngularDamping = PhysicsConstants.RagdollAngularDamping;

            _Body = _World.CreateBody(BodyDef);

            _Body.CreateShape(SnowboardShapeDef);
            _Body.CreateShape(TailCircleDef);
            _Body.CreateShape(HeadCircleDef);

            // Only the lip shapes are kept, since they are the only shapes whose friction
            // setFriction changes.
            _RightLipShape = _Body.CreateShape(RightLipShapeDef);
            _LeftLipShape = _Body.CreateShape(LeftLipShapeDef);

            // Mass and rotational inertia come from the densities of all five shapes, so this must
            // follow the last CreateShape.
            _Body.SetMassFromShapes();
        }

        public Body PhysicsBody
        {
            get
            {
                return _Body;
            }
        }

        /// <summary>
        /// Projects the velocity onto the board's own +x axis, the end with the head circle and
        /// right lip. A zero or forward component gives the right lip head friction; a backward one
        /// swaps the two values. The setting stays until the next call.
        /// </summary>
        public void setFriction()
        {
            Vector2 vel = Box2DHelpers.Vec2ToVector2(_Body.GetLinearVelocity());
            Vector2 ang = MathHelpers.rotateVector(Vector2.UnitX, _Body.GetAngle());
            if (Vector2.Dot(vel, ang) >= 0)
            {
                _RightLipShape.Friction = PhysicsConstants.BoardHeadFriction; 
                _LeftLipShape.Friction = PhysicsConstants.BoardTailFriction;
            }
            else
            {
                _RightLipShape.Friction = PhysicsConstants.BoardTailFriction; 
                _LeftLipShape.Friction = PhysicsConstants.BoardHeadFriction;
            }
        }
    }
}
