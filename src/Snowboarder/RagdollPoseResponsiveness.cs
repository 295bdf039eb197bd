/*
 * Three responsiveness levels, Loose through Normal to Tight, values 0 to 2.
 */
namespace Snowboarder
{
    public enum RagdollPoseResponsiveness
    {
        Loose,
        Normal,
        Tight
    }
}
