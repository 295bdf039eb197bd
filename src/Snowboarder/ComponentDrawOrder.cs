/*
 * Draw order values, from background first to transition last.
 */
namespace Snowboarder
{
    enum ComponentDrawOrder
    {
        BG,
        Scene,
        Menu,
        MediaPlayer,
        MessageBox,
        Transition,
    }
}
