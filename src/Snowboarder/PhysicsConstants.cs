/*
 * Game-wide tuning values for physics, ragdoll control and controller rumble. They are public
 * static fields rather than constants, so the game can change them at run time.
 */
using System;

namespace Snowboarder
{
    public static class PhysicsConstants
    {
        public static float Gravity = -10.0f;

        // ------------------------------------------------------------------------
        // Ragdoll constants. These can be affected by the game depending on the
        // level of skill and on game events.

        public static float RagdollLinearDamping = 0.1f;
        public static float RagdollAngularDamping = 0.1f;
        /// <summary>
        /// The stiff damping values are three times the normal ones, 0.3 against 0.1.
        /// </summary>
        public static float RagdollLinearDampingStiff = 0.3f;
        public static float RagdollAngularDampingStiff = 0.3f;
        /// <summary>
        /// This restitution, like the snowboard and ground values, is near zero, so collisions keep
        /// almost no bounce.
        /// </summary>
        public static float RagdollRestitution = 0.01f;

        // ------------------------------------------------------------------------
        // Snowboard constants

        public static float SnowboardRestitution = 0.01f;

        // ------------------------------------------------------------------------
        // Ground constants

        public static float GroundRestitution = 0.01f;

        // ------------------------------------------------------------------------
        // Board / foot constraints

        public static float BoardHeadFriction = 0.0f;
        /// <summary>
        /// The head of the board has zero friction while the tail has 0.2.
        /// </summary>
        public static float BoardTailFriction = 0.2f;

        // ------------------------------------------------------------------------
        // Score levels

        public static int RagdollJumpGreatScoreThreshold = 300;
        public static int RagdollJumpNiceScoreThreshold = 150;

        // ------------------------------------------------------------------------
        // Ragdoll controllers

        public static float[] PoseResponsivenessValues = { 0.2f, 0.5f, 0.8f };
        /// <summary>
        /// PoseResponsiveness indexes PoseResponsivenessValues, so its enum values must stay
        /// within that array's three entries.
        /// </summary>
        public static RagdollPoseResponsiveness PoseResponsiveness = RagdollPoseResponsiveness.Normal;

        public static bool UprightAssist = true;
        /// <summary>
        /// π/3 radians, which is 60 degrees.
        /// </summary>
        public static float UprightMaxAngle = (float)Math.PI / 3.0f;
        public static float UprightMaxOmega = 4.0f;

        public static float RocketDuration = 2.0f;
        public static float RocketPower = 18.0f;
        /// <summary>
        /// Rocket, impact and riding rumble each come as a left value, a right value and a decay
        /// value.
        /// </summary>
        public static float RocketRumbleLeft = 0.6f;
        public static float RocketRumbleRight = 0.2f;
        public static float RocketRumbleDecay = 50.0f;

        public static float ImpactRumbleMaxHit = 10.0f;
        public static float ImpactRumbleLeft = 1.0f;
        public static float ImpactRumbleRight = 0.2f;
        public static float ImpactRumbleDecay = 1.0f;

        /// <summary>
        /// Riding rumble has a left value of 0, so only its right value of 0.3 is non-zero.
        /// </summary>
        public static float RidingRumbleVelFactor = 0.05f;
        public static float RidingRumbleLeft = 0.0f;
        public static float RidingRumbleRight = 0.3f;
        public static float RidingRumbleDecay = 2.0f;
    }
}
