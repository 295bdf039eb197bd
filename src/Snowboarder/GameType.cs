namespace Snowboarder
{
    public enum GameType
    {
        /// <summary>
        /// Stored in the network session properties.
        /// </summary>
        ScoreShare,
    }
}
