namespace Snowboarder
{
    public enum ScoreFilter
    {
        /// <summary>
        /// Which set of scores to show.
        /// </summary>
        Local,Global,Friends,
    }
}
