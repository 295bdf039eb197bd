namespace Snowboarder
{
    public enum GameVersion
    {
        /// <summary>
        /// Used to match versions between networked sessions.
        /// </summary>
        VER_1_0,
    }
}
