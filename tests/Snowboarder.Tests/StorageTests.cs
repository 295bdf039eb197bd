using System.Collections.Generic;
using System.IO;
using Elnevo.Storage;
using Microsoft.Xna.Framework;
using Xunit;

namespace Snowboarder.Tests
{
    public class StorageTests
    {
        [Fact]
        public void ConnectGivesAPathToWriteAndReadBack()
        {
            Game game = MenuTests.TestGame;
            StorageManager storage = new StorageManager(game);
            storage.ContainerName = "SnowboarderTests";
            List<bool> calls = new List<bool>();
            storage.ConnectedCallback = connected => calls.Add(connected);

            storage.connect(false);
            Assert.Equal(new List<bool> { true }, calls);
            Assert.True(storage.Connected);
            Assert.Same(storage, game.Services.GetService(typeof(IStorageManagerService)));

            string file = Path.Combine(storage.Path, "high_scores.bin");
            File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
            try
            {
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(file));

                // Connected already: the callback answers at once. Disconnect forgets the
                // device; the next connect chooses it again and sees the same container.
                storage.connect(false);
                storage.disconnect();
                Assert.False(storage.Connected);
                Assert.Null(storage.Path);
                storage.connect(false);
                Assert.Equal(new List<bool> { true, true, true }, calls);
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(storage.Path, "high_scores.bin")));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
