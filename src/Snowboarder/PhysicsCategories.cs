/*
 * Collision category values, each a distinct single bit, so they can be combined into masks.
 */
namespace Snowboarder
{
    public enum PhysicsCategories
    {
        BoarderBody=0x0001,
        BoarderBoard=0x0002,
        Ground=0x0004,
        Trigger=0x0008,
        PickupRocketBoost=0x0010,
        CatapultTrigger=0x0020,
        HitTrigger=0x0040,
        Catapult=0x0080,
    }
}
