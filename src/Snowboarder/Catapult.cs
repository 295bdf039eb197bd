using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Box2DX.Collision;
using Box2DX.Common;
using Box2DX.Dynamics;
using Elnevo.Physics;
using Elnevo.Graphics;
using Elnevo.Scene;
using Elnevo.Utilities;

namespace Snowboarder
{
    /// <summary>
    /// Platform on a motorised prismatic joint that fires upward when launched; its transform is
    /// recorded as keyframes for replays.
    /// </summary>
    class Catapult : Recordable
    {
        private const float _PlatformThickness = 0.15f;         // The thickness of the moving platform.
        private const float _PlatformAngleFactor = 0.8f;        // The percentage of the platform's size that is connected to the lift on the bottom end.
        private const float _Density = 10.0f;                    // The density of the platform, for determining the mass.
        private const float _Friction = 0.01f;                  // The platforms friction.

        private const float _KeyframeSlopDist = 0.5f;     // The distance required to travel between the current position and the last keyframe's position before a new keyframe is stored.

        // Dimension constants.
        private static Vector2 _PlatformSize = new Vector2(4.25f, 3.0f);    // The size of the full platform.
        /// <summary>
        /// Scale factors relative to _PlatformSize, so the side support is about 7.08 by 1.14 and
        /// the lift about 1.21 by 2.14.
        /// </summary>
        private static Vector2 _SideScale = new Vector2(1.66667f, 0.38095f);    // The scale factor of the side supports used to prop up the platform.
        private static Vector2 _LiftScale = new Vector2(0.285714f, 0.71428f);    // The scale factor of the lift used to propel the platform upwards.
        private static Vector2 _SignSize = new Vector2(1.5f, 1.1f);         // The size of the "right-back" sign.

        private Body _Body;
        private PrismaticJoint _Joint;
        private float _GoTimer;                 // Seconds left of the launch's motor run.

        private PixelSpriteNode _NodeSide;          // The node holding the destructible side support sprite.
        private PixelSpriteNode _NodePlatform;      // The node of the actual platform.
        private PixelSpriteNode _NodeLift;          // The node holding the lift, which is attached to the end of the platform.
        private PixelSpriteNode _NodeSign;          // The node holding the "right-back" sign above the platform.

        
        // Replay Vars.
        private float _LastTime;
        private bool _SaveLast;

        private float _MotorSpeedUp = 13.0f;
        private float _MotorSpeedDown = -1.0f;

        private SortedList<float, BasicTransform> _Keyframes = new SortedList<float, BasicTransform>();
        private BasicTransform _LastTransform = new BasicTransform();

        private bool _InPlayback;

        public Catapult(World world, SceneView2D view, Vector2 pos, float angle)
        {
            PolygonDef polyPlatformDef = new PolygonDef();
            polyPlatformDef.VertexCount = 4;
            // Trapezoid, counter-clockwise by index from the bottom right; the top edge is 80% of
            // the bottom width (3.4 against 4.25).
            polyPlatformDef.Vertices[3] = new Vec2(-_PlatformSize.X * 0.5f, -_PlatformThickness * 0.5f);      // Bottom left corner.
            polyPlatformDef.Vertices[2] = new Vec2(-_PlatformSize.X * 0.5f * _PlatformAngleFactor, _PlatformThickness * 0.5f);   // Top left (connection to lift).
            polyPlatformDef.Vertices[1] = new Vec2(_PlatformSize.X * 0.5f * _PlatformAngleFactor, _PlatformThickness * 0.5f);   // Top right corner.
            polyPlatformDef.Vertices[0] = new Vec2(_PlatformSize.X * 0.5f, -_PlatformThickness * 0.5f);       // Bottom right corner (side support contact).
            polyPlatformDef.Density = _Density;
            polyPlatformDef.Friction = _Friction;
            // The platform collides only with the rider's body and board.
            polyPlatformDef.Filter.CategoryBits = (ushort)PhysicsCategories.Catapult;
            polyPlatformDef.Filter.MaskBits = (ushort)(PhysicsCategories.BoarderBody | PhysicsCategories.BoarderBoard);
            polyPlatformDef.UserData = this;

            PolygonDef polyLiftSensorDef = new PolygonDef();
            // Sensor is a 4.25 square sitting on the platform, used to detect the rider's body
            // above it.
            polyLiftSensorDef.SetAsBox(_PlatformSize.X * 0.5f, _PlatformSize.X * 0.5f, new Vec2(0.0f, _PlatformSize.X * 0.5f), 0.0f);
            polyLiftSensorDef.Density = 1.0f;       // Lighten the sensor, or else it will weigh itself down at the free end.
            polyLiftSensorDef.Filter.CategoryBits = (ushort)PhysicsCategories.CatapultTrigger;
            polyLiftSensorDef.Filter.MaskBits = (ushort)PhysicsCategories.BoarderBody;
            polyLiftSensorDef.IsSensor = true;
            polyLiftSensorDef.UserData = this;

            BodyDef bodPlatformDef = new BodyDef();
            bodPlatformDef.Position = Box2DHelpers.Vector2ToVec2(pos + MathHelpers.rotateVector(new Vector2(0.0f, _PlatformThickness), angle));
            bodPlatformDef.Angle = angle;
            bodPlatformDef.UserData = this;
            _Body = world.CreateBody(bodPlatformDef);
            _Body.CreateShape(polyPlatformDef);
            _Body.CreateShape(polyLiftSensorDef);
            _Body.SetMassFromShapes();

            PrismaticJointDef jointDef = new PrismaticJointDef();
            // Joint axis is local down turned by the angle, so the positive motor speed used for
            // launching drives the platform along the axis.
            jointDef.Initialize(_Body, world.GetGroundBody(), Box2DHelpers.Vector2ToVec2(pos), Box2DHelpers.Vector2ToVec2(MathHelpers.rotateVector(new Vector2(0.0f, -1.0f), angle)));
            jointDef.EnableLimit = true;
            jointDef.EnableMotor = true;
            jointDef.MotorSpeed = 0.0f;
            jointDef.MaxMotorForce = 10000.0f;
            jointDef.LowerTranslation = -0.2f;
            // The stroke runs from -0.2 to 3.0 * 0.71428 * 0.8, about 1.71 units.
            jointDef.UpperTranslation = _PlatformSize.Y * _LiftScale.Y * _PlatformAngleFactor;
            _Joint = world.CreateJoint(jointDef) as PrismaticJoint;

            _NodePlatform = new PixelSpriteNode(view.RootNode, view, view.Content, FileFinder.getFullPathTo(@"Content/Sprites/CATAPULT-PLATFORM.pixelsprite"), pos, new Vector3(-MathHelper.PiOver2, 0.0f, angle), _PlatformSize, view.GraphicsDevice.Viewport.Height);

            _NodeLift = new PixelSpriteNode(view.RootNode, view, view.Content, FileFinder.getFullPathTo(@"Content/Sprites/CATAPULT-LIFT.pixelsprite"), pos, new Vector3(0.0f, 0.0f, angle), _PlatformSize * _LiftScale, view.GraphicsDevice.Viewport.Height);

            _NodeSide = new PixelSpriteNode(view.RootNode, view, view.Content, FileFinder.getFullPathTo(@"Content/Sprites/CATAPULT-SIDE.pixelsprite"), pos + MathHelpers.rotateVector(new Vector2(0.0f, _PlatformSize.Y * _SideScale.Y * 0.4f), angle), new Vector3(0.0f, 0.0f, angle), _PlatformSize * _SideScale, view.GraphicsDevice.Viewport.Height);
            _NodeSide.BaseZ = _PlatformSize.Y * 0.5f;

            _NodeSign = new PixelSpriteNode(view.RootNode, view, view.Content, FileFinder.getFullPathTo(@"Content/Sprites/SIGN-RB.pixelsprite"), pos + MathHelpers.rotateVector(new Vector2(-_PlatformSize.X * 0.75f, _SignSize.Y * 0.25f), angle), new Vector3(0.0f, 0.0f, angle), _SignSize, view.GraphicsDevice.Viewport.Height);
            _NodeSign.BaseZ = _PlatformSize.Y * 0.75f;
        }

        public void update(float elapsed)
        {
            if (_InPlayback == false)
            {
                _NodePlatform.Position = Box2DHelpers.Vec2ToVector2(_Body.GetPosition());
                _NodePlatform.FullRotation = new Vector3(-MathHelper.PiOver2, 0.0f, _Body.GetAngle());

                // Lift is centred half its height below the platform, so it follows the platform
                // up and down.
                _NodeLift.Position = _NodePlatform.Position + MathHelpers.rotateVector(new Vector2(0.0f, -_PlatformSize.Y * _LiftScale.Y * 0.5f), _NodePlatform.Rotation);
                _NodeLift.Rotation = _NodePlatform.Rotation;

                // The motor is on only while the launch timer runs; once it is off the platform
                // falls back under gravity to the lower limit.
                if (_GoTimer > 0.0f)
                {
                    _GoTimer -= elapsed;
                    _Joint.EnableMotor(true);
                    _Joint.MotorSpeed = _MotorSpeedUp;
                }
                else
                    _Joint.EnableMotor(false);
            }
        }

        public void draw(PixelBatch pb)
        {
            if (_NodePlatform.InView)
                pb.draw(_NodePlatform);
            if (_NodeLift.InView)
                pb.draw(_NodeLift);
            if (_NodeSide.InView)
            {
                // The side support is drawn twice, at +BaseZ and -BaseZ, giving a support in front
                // of and behind the platform. BaseZ is reset first because the previous draw left
                // it negated.
                _NodeSide.BaseZ = _PlatformSize.Y * 0.5f;
                pb.draw(_NodeSide);
                _NodeSide.BaseZ = -_NodeSide.BaseZ;
                pb.draw(_NodeSide);
            }
            if (_NodeSign.InView)
                pb.draw(_NodeSign);
        }

        public void launch()
        {
            _GoTimer = 2.0f;
                        
            // Makes the next addKeyframe store the last transform recorded before the launch, so
            // playback has a rest point just before the motion starts.
            _SaveLast = true;
        }

        public bool overlapping(ref Vector2 pos)
        {
            // Tests only the first shape in the body's shape list.
            return _Body.GetShapeList().TestPoint(_Body.GetXForm(), Box2DHelpers.Vector2ToVec2(pos));
        }

        public bool ReadyToLaunch
        {
            get
            {
                return _GoTimer <= 0.0f;
            }
        }

        public bool InPlayback
        {
            get
            {
                return _InPlayback;
            }
            set
            {
                _InPlayback = value;
            }
        }

        /// <summary>
        /// Stores a keyframe when forced, or when the platform has moved far enough since the last
        /// stored keyframe. The test compares squared distance against 0.5, so the real threshold
        /// is about 0.71 units.
        /// </summary>
        public void addKeyframe(float currentTime, bool forced)
        {
            bool replace = false;

            // Save the new keyframe first if one exists.
            if (_SaveLast)
            {
                // The transform is a struct, so this stores a copy; the fields changed below do
                // not alter keyframes already saved.
                _Keyframes[_LastTime] = _LastTransform;
                _SaveLast = false;
            }

            // Record the keyframe.
            _LastTime = currentTime;          
            _LastTransform.pos = Box2DHelpers.Vec2ToVector2(_Body.GetPosition());
            _LastTransform.angle = _Body.GetAngle();

            if (_Keyframes.Count > 0)
                replace = (_Keyframes.Values[_Keyframes.Count - 1].pos - _LastTransform.pos).LengthSquared() >= _KeyframeSlopDist;

            if (replace || forced)
                _Keyframes[currentTime] = _LastTransform;
        }

        public void clearKeyframes()
        {
            _Keyframes.Clear();
        }

        public void setPlaybackTime(float time)
        {
            // Find the two keyframes the current playback is between.
            IEnumerator<KeyValuePair<float, BasicTransform>> ie1 = _Keyframes.GetEnumerator();
            IEnumerator<KeyValuePair<float, BasicTransform>> ie2 = _Keyframes.GetEnumerator();

            float key1 = -1.0f;
            float key2 = -1.0f;
            while (ie2.MoveNext())
            {
                if (time > ie2.Current.Key)
                {
                    ie1.MoveNext();
                    key1 = ie2.Current.Key;
                }
                else
                {
                    key2 = ie2.Current.Key;
                    break;
                }
            }

            // Handle the situation in which no earlier keyframe was found.
            if (key1 == -1.0f)
            {
                ie1.MoveNext();
                key1 = ie1.Current.Key;
            }

            // Equal keys give an alpha of 0, which avoids dividing by zero. Example: keys 1.0 and
            // 3.0 with time 2.5 give an alpha of 0.75.
            float alpha = (key2 - key1 > 0.0f) ? (time - key1) / (key2 - key1) : 0;

            _NodePlatform.Position = Vector2.Lerp(ie1.Current.Value.pos, ie2.Current.Value.pos, alpha);
            _NodePlatform.FullRotation = new Vector3(-MathHelper.PiOver2, 0.0f, ie1.Current.Value.angle + (ie2.Current.Value.angle - ie1.Current.Value.angle) * alpha);

            _NodeLift.Position = _NodePlatform.Position + MathHelpers.rotateVector(new Vector2(0.0f, -_PlatformSize.Y * _LiftScale.Y * 0.5f), _NodePlatform.Rotation);
            _NodeLift.Rotation = _NodePlatform.Rotation;
        }

        public void saveReplay(BinaryWriter writer)
        {
            // Record layout: type tag, count, then for each keyframe its time, x, y and angle as
            // floats; loadReplay reads the same order.
            writer.Write((int)ReplayObjectType.Catapult);
            writer.Write(_Keyframes.Count);

            foreach (var i in _Keyframes)
            {
                writer.Write(i.Key);
                writer.Write(i.Value.pos.X);
                writer.Write(i.Value.pos.Y);
                writer.Write(i.Value.angle);
            }
        }

        public bool loadReplay(BinaryReader reader, ref float lastKey)
        {
            int type = reader.ReadInt32();

            // On a type mismatch the tag has already been read, and the keyframes are left as they
            // were.
            if (type != (int)ReplayObjectType.Catapult)
                return false;

            int keyframes = reader.ReadInt32();
            clearKeyframes();

            for (int i = 0; i < keyframes; ++i)
            {
                BasicTransform key = new BasicTransform();

                float time = reader.ReadSingle();

                key.pos.X = reader.ReadSingle();
                key.pos.Y = reader.ReadSingle();
                key.angle = reader.ReadSingle();
                _Keyframes[time] = key;

                // Raises lastKey to the latest keyframe time, so the caller can collect the replay
                // length across several objects.
                lastKey = Math.Max(lastKey, time);
            }

            return true;
        }

        private struct BasicTransform
        {
            public Vector2 pos;
            public float angle;
        }
    }
}
