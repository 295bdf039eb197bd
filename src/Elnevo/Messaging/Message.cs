namespace Elnevo.Messaging
{
    /// <summary>
    /// Base for broadcast messages. The MessageType value lets receivers tell kinds apart; input
    /// messages use 1.
    /// </summary>
    public abstract class Message
    {

        public int MessageType;

        /// <summary>
        /// Constructs a message object with a given message type.
        /// </summary>
        public Message(int messageType)
        {
            MessageType = messageType;
        }
    }
}
