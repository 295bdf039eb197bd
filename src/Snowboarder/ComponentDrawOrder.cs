namespace Snowboarder
{
    enum ComponentDrawOrder
    {
        /// <summary>
        /// The member order gives the draw order, from back to front.
        /// </summary>
        BG,
        Scene,
        Menu,
        MediaPlayer,
        MessageBox,
        Transition,
    }
}
