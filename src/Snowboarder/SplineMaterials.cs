/*
 * Surface materials a spline can have: snow, metal or wood.
 */
namespace Snowboarder
{
    public enum SplineMaterials
    {
        Snow,
        Metal,
        Wood
    }
}
