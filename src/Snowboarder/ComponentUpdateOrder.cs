/*
 * Update order values; the input dispatcher slot, value 0, is the only one.
 */
namespace Snowboarder
{
    enum ComponentUpdateOrder
    {
        InputDispatcher,
    }
}
