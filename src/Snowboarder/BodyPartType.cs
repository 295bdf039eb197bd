/*
 * Body part identifiers, left and right where paired; BP_SIZE follows the eleven parts, so its
 * value is 11.
 */
using Microsoft.Xna.Framework.Graphics;

namespace Snowboarder
{
    public enum BodyPartType
    {
        BP_CALF_L,
        BP_CALF_R,
        BP_FEMUR_L,
        BP_FEMUR_R,
        BP_PELVIS,
        BP_ARM_L,
        BP_ARM_R,
        BP_BODY,
        BP_FOREARM_L,
        BP_FOREARM_R,
        BP_HEAD,
        BP_SIZE,
        BP_NONE,
    }
}
