// Stand-in for a real Xbox 360 pad: starts the game as Program.Main does, with a virtual pad
// played from a script.
using System;
using System.IO;

namespace Snowboarder.Stubs
{
    static class Program
    {
        /// <summary>
        /// VirtualPad script.pad: runs the game until the script ends.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: VirtualPad <script.pad>");
                return;
            }
            string script = File.ReadAllText(args[0]);
            // The game reads some content relative to the working folder: run in the exe's folder.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);

            using (SnowboarderGame game = new SnowboarderGame())
            {
                VirtualPad pad = new VirtualPad();
                pad.Attach();
                game.Components.Add(new ScriptPlayer(game, pad, script));
                game.Run();
            }
        }
    }
}
