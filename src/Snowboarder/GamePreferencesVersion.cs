/*
 * Version tag for saved preferences; 1.0, numbered 1, is the only one.
 */
namespace Snowboarder
{
    public enum GamePreferencesVersion
    {
        Pref_v_1_0=1,
    }
}
