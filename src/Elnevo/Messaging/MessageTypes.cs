namespace Elnevo.Messaging
{
    public enum MessageTypes
    {
        /// <summary>
        /// Values start at 1.
        /// </summary>
        Input=1,
    }
}
