namespace Snowboarder
{
    public enum GamePreferencesVersion
    {
        /// <summary>
        /// The number is the version written to the preferences file.
        /// </summary>
        Pref_v_1_0=1,
    }
}
