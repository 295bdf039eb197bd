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
                // The failed game is disposed only afterwards: MonoGame can't start a second game
                // once the first is disposed.
                try
                {
                    game.Run();
                }
                catch (System.Exception e)
                {
                    using (ExceptionGame exceptionGame = new ExceptionGame(e))
                    {
                        exceptionGame.Run();
                    }
                }
            }
        }
    }
#endif
}
