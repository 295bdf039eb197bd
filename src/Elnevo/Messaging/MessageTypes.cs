/*
 * Message type identifiers; Input, numbered 1, is the only one.
 */
namespace Elnevo.Messaging
{
    public enum MessageTypes
    {
        Input=1,
    }
}
