namespace Snowboarder
{
    class MessageBoxMessage : Elnevo.Messaging.Message
    {
        /// <summary>
        /// Message type 2 shows the box and 3 hides it.
        /// </summary>
        public MessageBoxMessage(bool show) : base(show ? 2 : 3) { }
    }
}
