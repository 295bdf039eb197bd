/*
 * Game message codes for a message box going up or down.
 */
namespace Snowboarder
{
    enum GameMessages
    {
        MessageBoxUp=2,
        MessageBoxDown=3
    }
}
