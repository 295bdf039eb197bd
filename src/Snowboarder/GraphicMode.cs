/*
 * Colour depth choices, ordered from 4-bit to 32-bit, values 0 to 3.
 */
namespace Snowboarder
{
    public enum GraphicMode
    {
        FourBit,
        EightBit,
        SixteenBit,
        ThrityTwoBit,
    }
}
