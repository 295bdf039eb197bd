/*
 * Game version values; VER_1_0, value 0, is the only one.
 */
namespace Snowboarder
{
    public enum GameVersion
    {
        VER_1_0,
    }
}
