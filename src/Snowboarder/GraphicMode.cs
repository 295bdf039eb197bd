namespace Snowboarder
{
    public enum GraphicMode
    {
        /// <summary>
        /// Names the colour depth per pixel.
        /// </summary>
        FourBit,
        EightBit,
        SixteenBit,
        ThrityTwoBit,
    }
}
