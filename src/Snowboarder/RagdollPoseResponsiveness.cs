namespace Snowboarder
{
    public enum RagdollPoseResponsiveness
    {
        /// <summary>
        /// How closely the ragdoll follows the target pose.
        /// </summary>
        Loose,
        Normal,
        Tight
    }
}
