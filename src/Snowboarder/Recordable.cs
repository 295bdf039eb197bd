/*
 * Contract for objects that record keyframes, seek playback to a time, and save or load replays.
 */
using System.IO;

namespace Snowboarder
{
    public interface Recordable
    {
        void addKeyframe(float currentTime,bool forced);
        void clearKeyframes();

        void setPlaybackTime(float time);

        void saveReplay(BinaryWriter writer);
        bool loadReplay(BinaryReader reader, ref float lastKey);
    }
}
