namespace Snowboarder
{
    public enum NetworkSessionProps
    {
        /// <summary>
        /// Keys into the network session's property slots.
        /// </summary>
        GameVersion=0,
        GameType=1,
    }
}
