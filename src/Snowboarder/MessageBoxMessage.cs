namespace Snowboarder
{
    class MessageBoxMessage : Elnevo.Messaging.Message
    {
        /// <summary>
        /// MessageBoxUp shows the box and MessageBoxDown hides it.
        /// </summary>
        public MessageBoxMessage(bool show) : base(show ? (int)GameMessages.MessageBoxUp : (int)GameMessages.MessageBoxDown) { }
    }
}
