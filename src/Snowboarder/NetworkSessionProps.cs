/*
 * Property slot indices for a network session: version 0, type 1.
 */
namespace Snowboarder
{
    public enum NetworkSessionProps
    {
        GameVersion=0,
        GameType=1,
    }
}
