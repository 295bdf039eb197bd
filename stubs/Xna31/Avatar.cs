// Stand-in for the Xbox-only avatar types of XNA 3.1's Microsoft.Xna.Framework.GamerServices, used
// only by the avatar viewer (which nothing starts). Plain: the desktop has no avatars to draw.
using System;
using System.Collections.Generic;

namespace Microsoft.Xna.Framework.GamerServices
{
    public enum AvatarAnimationPreset { Stand0 }

    public enum AvatarEye { Neutral, Angry, Confused, Happy, LookUp, Shocked }

    public enum AvatarEyebrow { Neutral, Angry, Confused, Raised }

    public enum AvatarMouth { Neutral, Angry, Confused, Happy, Laughing, Shocked }

    public struct AvatarExpression
    {
        public AvatarEye LeftEye;
        public AvatarEyebrow LeftEyebrow;
        public AvatarEye RightEye;
        public AvatarEyebrow RightEyebrow;
        public AvatarMouth Mouth;
    }

    public class AvatarDescription
    {
        public static AvatarDescription CreateRandom() => new AvatarDescription();
    }

    public class AvatarAnimation
    {
        public AvatarAnimation(AvatarAnimationPreset preset) { }

        public TimeSpan CurrentPosition { get; set; }
        public IList<Matrix> BoneTransforms { get; } = new List<Matrix>();
    }

    /// <summary>Draws nothing: there is no avatar model on the desktop.</summary>
    public class AvatarRenderer : IDisposable
    {
        public AvatarRenderer(AvatarDescription description, bool useLoadingEffect) { }

        public Vector3 LightDirection { get; set; }
        public Vector3 AmbientLightColor { get; set; }
        public Matrix Projection { get; set; }
        public Matrix View { get; set; }
        public Matrix World { get; set; }

        public void Draw(IList<Matrix> bones, AvatarExpression expression) { }

        public void Dispose() { }
    }
}
