using System;
using System.Collections.Generic;
using System.IO;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

using Elnevo.Scene;
using Elnevo.Graphics;

namespace Snowboarder
{
    /// <summary>
    /// Chase camera orbiting a 2D scene node in 3D; live updates place it from yaw, pitch and
    /// distance, playback places it from recorded keyframes.
    /// </summary>
    internal class SnowboarderCam : SceneCamera2D, Recordable
    {
        private SceneNode2D _ChaseNode = null;

        private Vector3 _CamPos = Vector3.Zero;
        private Vector3 _CamVel = Vector3.Zero;
        // Camera Acceleration
        private float _CamMaxAccel = 1000f;
        // Distance behind player the camera can linger.
        private float _CamMaxDist = 5f;
        // Default look offset
        private Vector3 _LookOffset = new Vector3(2f, 0f, 0f);
        // Distance from the camera to the point it rotates around
        private float _CamDist = 10f;

        private float _CamYaw = -45f;
        private float _CamPitch = -20f;
        private float _CamFOVy = MathHelper.PiOver4;

        private AABB2 _CamView = new AABB2(false);

        private float _CamResponsiveness = 0.05f;
        private bool _inPlayback = false;


        #region Constructors
        public SnowboarderCam(SceneNode2D chaseNode, float aspect) : base()
        {
            _Aspect = aspect;
            _ChaseNode = chaseNode;
        }

        #endregion
        #region SceneCamera2D Overrides
        public override void update(float time)
        {
            // Clamps the step to at most 1/30 s so a long frame cannot produce one oversized step.
            time = Math.Min(time, (1f / 30f));

            if (!Enabled) return;
            // During playback the position comes from setPlaybackTime, so the live update must not
            // overwrite it.
            if (_inPlayback) return;

            Vector3 lookat = new Vector3(_ChaseNode.Position, 0f);

            // Starts at _CamDist along +Z, then rotates by yaw and pitch in degrees; with defaults
            // -45 and -20 the camera sits 10 units away, behind and above the target.
            Vector3 camPosGoal = new Vector3(0f, 0f, _CamDist);
            Matrix yawPitchRoll = Matrix.CreateFromYawPitchRoll(
                MathHelper.ToRadians(_CamYaw), MathHelper.ToRadians(_CamPitch), 0f);
            camPosGoal = Vector3.Transform(camPosGoal, yawPitchRoll);
            camPosGoal += lookat;
            // The goal is taken directly, so the camera snaps each frame; _CamVel, _CamMaxAccel
            // and Responsiveness play no part here.
            _CamPos = camPosGoal;
        }
        #endregion
        #region SceneCamera2D Properties
        /// <summary>
        /// Use CameraPosition3, this only returns the X/Y part of the camera
        /// </summary>
        public override Vector2 CameraPosition 
        { 
            get 
            {
                return new Vector2(_CamPos.X, _CamPos.Y); 
            } 
            set 
            {
                // Setting only X/Y resets Z to zero, which puts the camera in the scene plane; set
                // CameraPosition3 to keep depth.
                _CamPos = new Vector3(value, 0f);
            }
        }
        /// <summary>
        /// The computed camera view
        /// </summary>
        public override AABB2 CameraView 
        {
            get 
            {
                // Uses WorldPosition, while update and ViewMatrix use Position; both must agree
                // for the view box to match what is drawn.
                Vector3 camToSled = new Vector3(_ChaseNode.WorldPosition, 0f) + _LookOffset - this._CamPos;
                // The horizontal direction is taken in the X/Z plane; if the camera is straight in
                // line with the target here, Normalize yields NaN.
                Vector2 flatDirToSled = Vector2.Normalize(new Vector2(camToSled.X,
                    camToSled.Z));
                // Half-angle is FOVy times aspect times 0.55, slightly wider than half the
                // horizontal field, so edges are not culled too tightly.
                Vector2 leftFOVDir = 
                    Elnevo.Utilities.MathHelpers.rotateVector(flatDirToSled,
                        _CamFOVy*_Aspect*0.55f);
                Vector2 rightFOVDir 
                    = Elnevo.Utilities.MathHelpers.rotateVector(flatDirToSled,
                        -_CamFOVy*_Aspect*0.55f);

                // Depth of the cut plane is camera depth plus 20, never under 35; e.g. Z = 7.07
                // gives 35.
                float planeDist = Math.Max(Math.Abs(_CamPos.Z)+20f, 35);

                // Scales each edge ray to reach the plane; a ray nearly parallel to the plane (Y
                // near zero) makes this very large.
                float leftPlaneVecMag = planeDist / Math.Abs(leftFOVDir.Y);
                float rightPlaneVecMag = planeDist / Math.Abs(rightFOVDir.Y);

                float leftExtremity = _CamPos.X + (leftFOVDir.X * leftPlaneVecMag);
                float rightExtremity = _CamPos.X + (rightFOVDir.X * rightPlaneVecMag);

                // Includes the camera's own X so the box always covers the point under the camera.
                float leftLim = Math.Min(_CamPos.X, Math.Min(leftExtremity,
                    rightExtremity));
                float rightLim = Math.Max(_CamPos.X, Math.Max(leftExtremity,
                    rightExtremity));
                // Vertical extent is a fixed band of 10 times _CamDist above and below the look
                // point, not derived from the field of view.
                return new AABB2(new Vector2(leftLim,
                    _ChaseNode.WorldPosition.Y + _LookOffset.Y - 10f*_CamDist),
                    new Vector2(rightLim,
                    _ChaseNode.WorldPosition.Y + _LookOffset.Y + 10f*_CamDist));
            }
            // The view is always computed, so assignments are ignored.
            set
            {
            }
        }
        /// <summary>
        /// Computes the look-at matrix
        /// </summary>
        public override Matrix ViewMatrix 
        { 
            get 
            {
                return Matrix.CreateLookAt(_CamPos,
                    new Vector3(_ChaseNode.Position, 0f) + _LookOffset, Vector3.Up);
            }
        }
        /// <summary>
        /// Computes the perspective matrix
        /// </summary>
        public override Matrix ProjectionMatrix 
        { 
            get 
            { 
                // Near plane 0.01 and far plane 1000 bound what is drawn.
                return Matrix.CreatePerspectiveFieldOfView(_CamFOVy, _Aspect, 
                    0.01f, 1000f); 
            }
        }
        #endregion

        #region accessors
        public SceneNode2D ChaseNode
        {
            get { return _ChaseNode; }
            set { _ChaseNode = value; }
        }
        /// <summary>
        /// The direction where the camera will appear to be looking.
        /// Rotation around the global Z-axis
        /// </summary>
        public float CamYaw
        {
            get { return _CamYaw; }
            set { _CamYaw = value; }
        }
        /// <summary>
        /// The focal point of the camera
        /// Rotation around the local X-axis (perpendicular to looking and up axis)
        /// </summary>
        public float CamPitch
        {
            get { return _CamPitch; }
            set { _CamPitch = value; }
        }
        /// <summary>
        /// How far the camera is from the point of rotation, defined
        /// by player node or rigidbody
        /// </summary>
        public float CamDistance
        {
            get { return _CamDist; }
            set { _CamDist = value; }
        }
        /// <summary>
        /// The offset added from the camera node position to
        /// what the camera is looking at
        /// </summary>
        public Vector3 LookOffset
        {
            get { return _LookOffset; }
            set { _LookOffset = value; }
        }
        /// <summary>
        /// Because the camera looks in 3d, this defines the position
        /// of the looking point
        /// </summary>
        public override Vector3 CameraPosition3
        {
            get { return _CamPos; }
            set 
            {
                _CamPos = value;
                // Resetting velocity makes a direct placement start at rest.
                _CamVel = Vector3.Zero;
            }
        }
        /// <summary>
        /// This camera uses a perspective lens, so the field-of-view
        /// defines the maximum angle that objects are visible from
        /// relative to the direction the camera is facing
        /// </summary>
        public float CamFOVy
        {
            get { return _CamFOVy; }
        }
        /// <summary>
        /// if the camera was not able to keep
        /// up with the sled, it will look better if the camera
        /// stayed behind and was pulled back toward the player instead of
        /// it just snapping
        /// </summary>
        public float Responsiveness
        {
            get { return _CamResponsiveness; }
            set { _CamResponsiveness = value; }
        }
        public bool InPlayback
        {
            get { return _inPlayback; }
            set
            {
                _inPlayback = value;
            }
        }
        #endregion

        #region Recordable Functions
        /// <summary>
        /// A camera position and look offset stored per recorded time.
        /// </summary>
        struct Keyframe { public Vector3 _pos, _look; }

        /// <summary>
        /// Contains the list of location data for the camera
        /// </summary>
        SortedList<float, Keyframe> _Keyframes = new SortedList<float, Keyframe>();
        /// <summary>
        /// adds the keyframe
        /// </summary>
        /// <param name="currentTime">current elapsed time of the game</param>
        /// <param name="forced">if the keyframe has been set to forced,
        /// then it should stay on the list despite optimization</param>
        public void addKeyframe(float currentTime, bool forced)
        {
            Keyframe k;
            k._pos = this._CamPos;
            k._look = this._LookOffset;
            _Keyframes[currentTime] = k;
        }
        /// <summary>
        /// Clears all keyframes from memory
        /// </summary>
        public void clearKeyframes()
        {
            _Keyframes.Clear();
        }
        /// <summary>
        /// Sets the time for the playback, which interpolates the location,
        /// and sets the keyframe index
        /// </summary>
        /// <param name="time">the time desired for playback</param>
        public void setPlaybackTime(float time)
        {
            // Times below 0.1 are raised to 0.1.
            time = Math.Max(time, 0.1f);

            // prev trails now, ending on the last key before time while now stops on the first key
            // at or after it.
            IEnumerator<KeyValuePair<float, Keyframe>> prev =
                _Keyframes.GetEnumerator();
            IEnumerator<KeyValuePair<float, Keyframe>> now =
                _Keyframes.GetEnumerator();
            float currKey = -1, nextKey = -1;
            while (now.MoveNext())
            {
                if (time > now.Current.Key)
                {
                    prev.MoveNext();
                    currKey = now.Current.Key;
                }
                else
                {
                    nextKey = now.Current.Key;
                    break;
                }
            }
            // if it was start of replay yet no keyframe found...
            if (currKey == -1f) { prev.MoveNext(); currKey = prev.Current.Key; }
            // interpolation parameter
            float t = (nextKey - currKey > 0) 
                ? (time - currKey) / (nextKey - currKey) 
                : 0f;

            // finally interpolate
            _CamPos = Vector3.Lerp(prev.Current.Value._pos, now.Current.Value._pos, t);
            // Past the last key, nextKey stays -1, t is 0, and the last frame is held.
            _LookOffset = Vector3.Lerp(prev.Current.Value._look, now.Current.Value._look, t);
        }
        /// <summary>
        /// Saves the track to file
        /// </summary>
        /// <param name="writer">The stream to write to</param>
        public void saveReplay(BinaryWriter writer)
        {
            // Layout: type tag, count, then per key a time and six floats, 28 bytes each;
            // loadReplay must read the same order.
            writer.Write((int)ReplayObjectType.Camera);
            writer.Write(_Keyframes.Count);

            foreach (KeyValuePair<float, Keyframe> kvp in _Keyframes)
            {
                writer.Write(kvp.Key);
                writer.Write(kvp.Value._pos.X);
                writer.Write(kvp.Value._pos.Y);
                writer.Write(kvp.Value._pos.Z);
                writer.Write(kvp.Value._look.X);
                writer.Write(kvp.Value._look.Y);
                writer.Write(kvp.Value._look.Z);
            }
        }
        /// <summary>
        /// Loads the track from the file
        /// </summary>
        /// <param name="reader">The stream to read from</param>
        /// <param name="lastKey">The time of the last physics key loaded</param>
        /// <returns>Whether or not the targe number was loaded</returns>
        public bool loadReplay(BinaryReader reader, ref float lastKey)
        {
            int objTypeFound = reader.ReadInt32();
            if (objTypeFound != (int)ReplayObjectType.Camera) return false;
            int numElements = reader.ReadInt32();
            // Existing keyframes are dropped only after the header is accepted.
            clearKeyframes();
            for (int i = 0; i < numElements; ++i)
            {
                float time = reader.ReadSingle();
                Keyframe k; k._pos = k._look = Vector3.Zero;
                k._pos.X = reader.ReadSingle();
                k._pos.Y = reader.ReadSingle();
                k._pos.Z = reader.ReadSingle();
                k._look.X = reader.ReadSingle();
                k._look.Y = reader.ReadSingle();
                k._look.Z = reader.ReadSingle();
                _Keyframes[time] = k;
                lastKey = Math.Max(lastKey, time);
            }
            return true;
        }
        #endregion
    }
}
