using Microsoft.Xna.Framework;
using System.IO;


namespace Elnevo.Utilities
{
    /// <summary>
    /// writeString writes nothing, and Stream returns mFile, which is never assigned.
    /// </summary>
    static class Logger
    {
        private static StreamWriter mFile;

        static Logger()
        {
        }

        public static void writeString(string s)
        {
        }

        #region Accessors
        public static StreamWriter Stream { get { return mFile; } }
        #endregion
    }
}
