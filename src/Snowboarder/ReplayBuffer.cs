/*
 * Replay file version numbers and the type tag for each kind of recorded object; the tags run from
 * 1 to 8, so none is 0.
 */
using System;
using Microsoft.Xna.Framework;
using System.Xml.Schema;
using Microsoft.Xna.Framework.Input;

namespace Snowboarder
{
    [Flags()]
    public enum ReplayFileVersions
    {
        Version_1_0 = 1,
    }

    public enum ReplayObjectType
    {
        None = 1,
        Ragdoll = 2,
        Particles = 3,
        Camera = 4,
        ScreenTexts = 5,
        Controller = 6,
        Pickups=7,
        Catapult=8,
    }

}
