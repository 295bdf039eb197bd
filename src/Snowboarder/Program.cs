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
            try
            {
                using (SnowboarderGame game = new SnowboarderGame())
                {
                    game.Run();
                }
            }
            catch (System.Exception e)
            {
                using (ExceptionGame game = new ExceptionGame(e))
                {
                    game.Run();
                }
            }
        }
    }
#endif
}
