/*
 * Bit flags for routing messages by subsystem; ALL sets all eight bits.
 */
using System;

namespace Elnevo.Messaging
{
    [Flags()]
    public enum MessageCategories:int
    {
        Resources=1,
        Visuals=2,
        Audio=4,
        UI=8,
        Input=16,
        Physics=32,
        AI=64,
        Gameplay=128,
        ALL=255
    }
}
