namespace Snowboarder
{
    enum ComponentUpdateOrder
    {
        /// <summary>
        /// The member order gives the update order.
        /// </summary>
        InputDispatcher,
    }
}
