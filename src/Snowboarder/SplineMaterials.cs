namespace Snowboarder
{
    public enum SplineMaterials
    {
        /// <summary>
        /// The surface type of a track spline.
        /// </summary>
        Snow,
        Metal,
        Wood
    }
}
