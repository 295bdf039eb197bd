namespace Snowboarder
{
    enum GameMessages
    {
        /// <summary>
        /// Values start at 2.
        /// </summary>
        MessageBoxUp=2,
        MessageBoxDown=3
    }
}
