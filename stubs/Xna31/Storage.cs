// Stand-in for the Xbox-only Microsoft.Xna.Framework.Storage of XNA 3.1: the one storage device is a
// folder under the user's data folder (LocalApplicationData, which follows XDG_DATA_HOME on Linux),
// each container a subfolder of it; TitleLocation is the folder the game runs from.
using System;
using System.IO;

namespace Microsoft.Xna.Framework.Storage
{
    public class StorageDevice
    {
        private readonly string _Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "SavedGames", AppDomain.CurrentDomain.FriendlyName);

        internal StorageDevice() { }

        public bool IsConnected => Directory.Exists(Path.GetDirectoryName(_Folder));

        public StorageContainer OpenContainer(string titleName)
        {
            return new StorageContainer(Directory.CreateDirectory(Path.Combine(_Folder, titleName)).FullName);
        }
    }

    public class StorageContainer : IDisposable
    {
        internal StorageContainer(string path) { Path = path; }

        public static string TitleLocation => AppContext.BaseDirectory;

        public string Path { get; }

        /// <summary>A folder holds nothing open.</summary>
        public void Dispose() { }
    }
}
