/*
 * Score list scopes: local, global or friends, values 0 to 2.
 */
namespace Snowboarder
{
    public enum ScoreFilter
    {
        Local,Global,Friends,
    }
}
