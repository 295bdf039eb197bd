/*
 * Game type values; ScoreShare, value 0, is the only one.
 */
namespace Snowboarder
{
    public enum GameType
    {
        ScoreShare,
    }
}
