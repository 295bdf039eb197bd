using System;
using System.Collections.Generic;
using Box2DX.Dynamics;
using Elnevo.Input;
using Elnevo.Physics;
using Elnevo.Utilities;
using Microsoft.Xna.Framework;
using Xunit;

namespace Snowboarder.Tests
{
    // A level as the game plays it: GameScene reads Data/Slope.xml, builds the world, splines,
    // sensors, catapult and rider, and steps at 1/100 s with 25/25 iterations.
    class SlopeScene : GameScene
    {
        public readonly List<string> Hits = new List<string>();

        public SlopeScene(Game game) : base(game, new InputDispatcher(game), 16.0f / 9.0f) { }

        protected override string _getScenePath() { return "Data/"; }
        protected override void _onHitTrigger(string name, int id) { Hits.Add(name + " " + id); }
        protected override void _onHitEndTrigger() { Hits.Add("End"); }

        public Ragdoll Rider { get { return _Ragdoll; } }
        public Catapult Catapult { get { return _Catapults[0]; } }
        public World World { get { return _World; } }
        public bool Alive { get { return _RagdollAlive; } }
    }

    [Collection("Game")]
    public class PhysicsTests : IDisposable
    {
        static SlopeScene Scene;
        const float Dt = 1.0f / 100.0f;

        public PhysicsTests(GameFixture fixture)
        {
            // A scene of its own on the running game's device and content; the game does not step it.
            if (Scene == null)
            {
                Scene = new SlopeScene(fixture.Game);
                Scene.Initialize();
            }
            Scene.loadScene("Slope.xml", FileFinder.getFullPathTo("Content/Ragdoll/Standard.ragsprite"), "Content/Ragdoll/HEAD-A-MAN01a.pixelsprite", 0, 1, 1);
            Scene.Hits.Clear();
        }

        public void Dispose()
        {
            Scene.unloadScene();
        }

        // One frame of the scene: one physics step of 1/100 s.
        static void Frames(int n)
        {
            for (int i = 0; i < n; i++)
                Scene.sceneUpdate(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(Dt)));
        }

        static Vector2 Pos(Body body)
        {
            return Box2DHelpers.Vec2ToVector2(body.GetPosition());
        }

        // How far a point is above the slope y = -0.15x. It is gentler than the ground's friction
        // (0.2), so the board slides only because its deck and end circles have none.
        static float Above(Vector2 p)
        {
            return (p.Y + 0.15f * p.X) / (float)Math.Sqrt(1.0225);
        }

        [Fact]
        public void RiderLandsOnTheSlopeAndSlidesDownItOnTheBoard()
        {
            float lowest = float.MaxValue;
            for (int i = 0; i < 200; i++)
            {
                Frames(1);
                for (int bp = 0; bp < (int)BodyPartType.BP_SIZE; bp++)
                    lowest = Math.Min(lowest, Above(Pos(Scene.Rider.getBodyPart((BodyPartType)bp).PhysicsBody)));
                lowest = Math.Min(lowest, Above(Scene.Rider.BoardSprite.Position));
            }

            Vector2 board = Scene.Rider.BoardSprite.Position;
            Vector2 body = Pos(Scene.Rider.getBodyPart(BodyPartType.BP_BODY).PhysicsBody);
            Vector2 vel = Scene.Rider.Velocity;
            Assert.True(lowest > 0.0f, "fell through: " + lowest);
            Assert.InRange(Above(board), 0.05f, 0.25f);
            Assert.True(Above(body) > Above(board) + 0.8f, "not upright: " + body + " board " + board);
            Assert.True(vel.X > 1.0f && Math.Abs(vel.Y / vel.X + 0.15f) < 0.05f, "not sliding down the slope: " + vel);
            Assert.True(Scene.Alive);

            Frames(100);
            Assert.True(Scene.Rider.Velocity.X > vel.X, "not speeding up: " + Scene.Rider.Velocity);
            Assert.InRange(Above(Scene.Rider.BoardSprite.Position), 0.05f, 0.25f);
        }

        // As the menu holds its pose, with the board held still as in the tutorial's lockBoard
        // step: step, update, set the goal again. Every joint ends within the tutorial's default
        // match threshold (3 degrees) of its goal; BP_ARM_R's goal (+90) lies past its upper
        // limit (+60), where it stops.
        [Fact]
        public void MotorsHoldThePoseOnEachJointWithinItsLimits()
        {
            RagdollPose pose = new RagdollPose();
            pose.load(FileFinder.getFullPathTo("Data/Reach.pose"));
            Scene.Rider.immobilizeSnowboard();
            for (int i = 0; i < 200; i++)
            {
                Scene.World.Step(Dt, 25, 25);
                Scene.Rider.update(Dt);
                Scene.Rider.setGoalPose(pose);
            }

            for (int bp = 0; bp < (int)BodyPartType.BP_SIZE; bp++)
            {
                BodyPartType type = (BodyPartType)bp;
                if (type == BodyPartType.BP_BODY)
                    continue;
                float goal = pose.getJointPoseValue(type) - Scene.Rider.BasePose.getJointPoseValue(type);
                if (type == BodyPartType.BP_ARM_R)
                    goal = 60.0f;
                float angle = MathHelper.ToDegrees(Scene.Rider.getBodyPart(type).PhysicsParentJoint.JointAngle);
                Assert.True(Math.Abs(angle - goal) < 3.0f, type + " at " + angle + ", goal " + goal);
            }
        }

        // A description with comments, whose layout moves the head's joint to half the body's
        // half-height (myJointOffset "0 0.5") and puts the head's own joint end at half its
        // half-height (parentJointOffset 0.5). The head is built upside down on the upright body,
        // so its centre sits 0.5 * 0.28 + 0.5 * 0.14 above the body's.
        [Fact]
        public void LayoutJointOffsetsPlaceTheHeadAtItsJoint()
        {
            Scene.unloadScene();
            Scene.loadScene("Slope.xml", FileFinder.getFullPathTo("Data/RagdollOffsets.ragsprite"), "Content/Ragdoll/HEAD-A-MAN01a.pixelsprite", 0, 1, 1);
            Vector2 head = Pos(Scene.Rider.getBodyPart(BodyPartType.BP_HEAD).PhysicsBody) - Pos(Scene.Rider.getBodyPart(BodyPartType.BP_BODY).PhysicsBody);
            Assert.Equal(0.0f, head.X, 3);
            Assert.Equal(0.21f, head.Y, 3);
        }

        // Playing back past the last keyframe, as when a replay's length comes from another
        // recordable, holds the rider on that keyframe.
        [Fact]
        public void PlaybackPastTheLastKeyframeHoldsIt()
        {
            Scene.Rider.addKeyframe(0.0f, false);
            Frames(50);
            Scene.Rider.addKeyframe(0.5f, false);
            Vector2 last = Pos(Scene.Rider.getBodyPart(BodyPartType.BP_BODY).PhysicsBody);
            Frames(50);
            Scene.Rider.setPlaybackTime(1.0f);
            Assert.Equal(last, Scene.Rider.Position);
        }

        static bool OverCatapult(float y)
        {
            Vector2 pos = new Vector2(-20.0f, y);
            return Scene.Catapult.overlapping(ref pos);
        }

        // The platform is built at y 5.15 and its sensor box reaches 4.25 above it: the box's top
        // is at 9.2 on the lower limit (0.2 down) and at 11.11 on the upper (3.0 * 0.71428 * 0.8
        // up). Launched, it stays up while the motor runs (2 s), then falls back.
        [Fact]
        public void CatapultLiftsToItsUpperLimitAndSettlesBack()
        {
            Frames(50);
            Assert.True(OverCatapult(9.15f) && !OverCatapult(9.25f), "not resting on the lower limit");
            Assert.True(Scene.Catapult.ReadyToLaunch);

            Scene.Catapult.launch();
            Frames(50);
            Assert.True(OverCatapult(11.05f) && !OverCatapult(11.2f), "not held at the upper limit");
            Frames(100);
            Assert.True(OverCatapult(11.05f) && !OverCatapult(11.2f), "not held at the upper limit");
            Assert.False(Scene.Catapult.ReadyToLaunch);

            Frames(150);
            Assert.True(OverCatapult(9.15f) && !OverCatapult(9.25f), "not back on the lower limit");
            Assert.True(Scene.Catapult.ReadyToLaunch);
        }

        static void RideTo(float x)
        {
            for (int i = 0; Scene.Rider.Position.X < x; i++)
            {
                Assert.True(i < 1000, "stopped at " + Scene.Rider.Position);
                Frames(1);
            }
        }

        // The level's sensors reach GameScene through GamePhysicsContactListener: a trigger while
        // the rider is inside it, the end trigger, and never the trigger above the rider's path.
        [Fact]
        public void SensorsReportTheRiderPassingThrough()
        {
            RideTo(8.0f);
            Assert.Empty(Scene.Hits);
            RideTo(12.0f);
            Assert.Contains("Marker 7", Scene.Hits);
            Assert.DoesNotContain("End", Scene.Hits);
            RideTo(17.5f);
            Assert.Contains("End", Scene.Hits);
            Assert.DoesNotContain("Away 8", Scene.Hits);
        }
    }
}
