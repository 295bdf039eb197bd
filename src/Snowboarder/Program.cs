namespace Snowboarder
{
#if WINDOWS || XBOX
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            using (SnowboarderGame game = new SnowboarderGame())
            {
                game.Run();
            }
        }
    }
#endif
}
