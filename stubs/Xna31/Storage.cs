// Stand-in for the Xbox-only Microsoft.Xna.Framework.Storage of XNA 3.1: the one storage device is the
// user's data folder (LocalApplicationData, which follows XDG_DATA_HOME on Linux), each container a
// folder SavedGames/<name> in it; TitleLocation is the folder the game runs from.
using System;
using System.IO;

namespace Microsoft.Xna.Framework.Storage
{
    public class StorageDevice
    {
        private readonly string _DataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);

        internal StorageDevice() { }

        /// <summary>Connected while the user's data folder is there.</summary>
        public bool IsConnected => _DataFolder.Length > 0 && Directory.Exists(_DataFolder);

        public StorageContainer OpenContainer(string titleName)
        {
            return new StorageContainer(Directory.CreateDirectory(Path.Combine(_DataFolder, "SavedGames", titleName)).FullName);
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
