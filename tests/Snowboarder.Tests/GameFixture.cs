using System;
using System.IO;
using System.Reflection;
using Snowboarder.Stubs;
using Xunit;

namespace Snowboarder.Tests
{
    /// <summary>
    /// The real SnowboarderGame, stepped frame by frame, with the virtual pad attached before its
    /// first frame. MonoGame runs one game a process, so every game-level test shares this one
    /// (collection "Game") and leaves it on the main menu.
    /// </summary>
    public class GameFixture : IDisposable
    {
        public readonly SnowboarderGame Game;
        public readonly VirtualPad Pad = new VirtualPad();
        /// <summary>The storage stand-in's folder for this run (a fresh user data folder).</summary>
        public readonly string DataFolder = Directory.CreateTempSubdirectory().FullName;
        /// <summary>The splash scene's timer before and just after OK was pressed on it (the splash runs 5 s).</summary>
        public readonly float SplashTimerBeforeOk, SplashTimerAfterOk;

        public GameFixture()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            Game = new SnowboarderGame();
            Pad.Attach();
            Frames(3);
            // The splash is seen once a process, so the start presses OK on it here.
            SplashTimerBeforeOk = Get<float>(Get<object>("splashScene"), "_TotalElapsed");
            Press("A");
            SplashTimerAfterOk = Get<float>(Get<object>("splashScene"), "_TotalElapsed");
            AtMainMenu();
        }

        /// <summary>Steps until the main menu is up and idle.</summary>
        public bool AtMainMenu()
        {
            return StepUntil(() => Get<bool>("onLogoScreen") && !Get<bool>("_transitioning"));
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
                Game.RunOneFrame();
        }

        /// <summary>Presses a control for a frame and lets it go.</summary>
        public void Press(string control, float value = 1)
        {
            Pad.Set(control, value);
            Frames(2);
            Pad.Set(control, 0);
            Frames(2);
        }

        /// <summary>Steps frames until the condition holds; false if it never did.</summary>
        public bool StepUntil(Func<bool> condition, int maxFrames = 1200)
        {
            for (int i = 0; i < maxFrames && !condition(); i++)
                Game.RunOneFrame();
            return condition();
        }

        /// <summary>A private field of an object of the game, read as the game holds it.</summary>
        public static T Get<T>(object owner, string field)
        {
            for (Type t = owner.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null)
                    return (T)f.GetValue(owner);
            }
            throw new MissingFieldException(owner.GetType().Name, field);
        }

        public T Get<T>(string field) { return Get<T>(Game, field); }

        public void Dispose()
        {
            Game.Exit();
            // The exited game's receivers stay on the static BroadcastManager; cleared, so the pad
            // messages that later tests send no longer drive its menus.
            ((System.Collections.IDictionary)typeof(Elnevo.Messaging.BroadcastManager).GetField("_MessageReceivers",
                BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
        }
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }
}
