using System;
using System.Collections.Generic;
using System.IO;
using Elnevo.Storage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Xunit;

namespace Snowboarder.Tests
{
    public class StorageTests
    {
        [Fact]
        public void ConnectGivesAPathToWriteAndReadBack()
        {
            // The stand-in's device is the user's data folder: here a fresh one.
            string data = Directory.CreateTempSubdirectory().FullName;
            string oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            try
            {
                Game game = MenuTests.TestGame;
                // As the game: Guide callbacks arrive through the GamerServicesComponent's update.
                GamerServicesComponent services = new GamerServicesComponent(game);
                StorageManager storage = new StorageManager(game);
                storage.ContainerName = "PixelBoarderData";
                List<bool> calls = new List<bool>();
                storage.ConnectedCallback = connected => calls.Add(connected);

                storage.connect(false);
                services.Update(new GameTime());
                Assert.Equal(new List<bool> { true }, calls);
                Assert.Same(storage, game.Services.GetService(typeof(IStorageManagerService)));
                Assert.StartsWith(data, storage.Path);

                File.WriteAllBytes(Path.Combine(storage.Path, "high_scores.bin"), new byte[] { 1, 2, 3 });

                // Connected already: the callback answers at once. Disconnect forgets the device;
                // the next connect chooses it again and finds the same container.
                storage.connect(false);
                storage.disconnect();
                Assert.False(storage.Connected);
                Assert.Null(storage.Path);
                storage.connect(false);
                services.Update(new GameTime());
                Assert.Equal(new List<bool> { true, true, true }, calls);
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(storage.Path, "high_scores.bin")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldData);
                Directory.Delete(data, true);
            }
        }
    }
}
