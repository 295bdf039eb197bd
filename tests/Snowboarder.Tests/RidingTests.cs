using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Box2DX.Dynamics;
using Elnevo.UI;
using Elnevo.Utilities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Xunit;

namespace Snowboarder.Tests
{
    // Riding a level in the real game (MainGameScene on GameScene): Data/RideLevel.xml is placed
    // first in the Easy list for each test (a slope to a lip at x 20, a drop of 3 onto a steeper
    // slope, the end trigger at x 40, a short intro fly-through).
    [Collection("Game")]
    public class RidingTests : IDisposable
    {
        const string Level = "00_Ride_Test.xml";
        static readonly Vector2 Spawn = new Vector2(2.0f, 1.0f);
        readonly GameFixture game;
        readonly string levelFile = FileFinder.getFullPathTo("Content/Scenes/Easy/" + Level);
        readonly float repeatDelay;

        public RidingTests(GameFixture fixture)
        {
            game = fixture;
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Data/RideLevel.xml"), levelFile, true);
            // A direction held over a frame slower than the menus' repeat delay (0.4 s) moves twice,
            // which a slow machine makes likely: the delay is longer while these tests run.
            repeatDelay = GameFixture.Get<float>(Renderer, "mPadInitialRepeat");
            SetField(Renderer, "mPadInitialRepeat", 10.0f);
        }

        public void Dispose()
        {
            SetField(Renderer, "mPadInitialRepeat", repeatDelay);
            File.Delete(levelFile);
            // What a test saved or signed in stays out of the other tests' way.
            HighScores.Instance.LocalScores.Tables.Remove(Level);
            GameFixture.Get<List<SignedInGamer>>(Gamer.SignedInGamers, "_Gamers").Clear();
        }

        object Scene { get { return game.Get<object>("splineScene"); } }
        T S<T>(string field) { return GameFixture.Get<T>(Scene, field); }
        Ragdoll Rider { get { return S<Ragdoll>("_Ragdoll"); } }
        MenuRenderer Renderer { get { return game.Get<MenuRenderer>("menuRenderer"); } }
        string MenuTitle { get { return Renderer.MyMenu == null ? null : Renderer.MyMenu.Name; } }
        bool MessageUp { get { return game.Get<PixelMessageBox>("messageBox").Visible; } }

        // A direction held for one frame (a held one repeats in the menus).
        void Nudge(string control)
        {
            game.Pad.Set(control, 1);
            game.Frames(1);
            game.Pad.Set(control, 0);
            game.Frames(1);
        }

        // Moves the menu cursor with the pad onto the item whose name starts with the given text.
        void Choose(string name)
        {
            for (int i = 0; i < 30; i++)
            {
                Menu list = GameFixture.Get<Menu>(Renderer, "mSelectedMenu");
                int at = GameFixture.Get<int>(Renderer, "mHilightedMenu"), goal = -1;
                for (int c = 0; c < list.ChildCount; c++)
                    if (list.getChildAt(c).Name.StartsWith(name))
                        goal = c;
                Assert.True(goal >= 0, name + " not in " + list.Name);
                if (goal == at)
                    return;
                Nudge(goal > at ? "D_DOWN" : "D_UP");
            }
            Assert.Fail("cursor never reached " + name);
        }

        void Pick(string name)
        {
            Choose(name);
            game.Press("A");
        }

        // From the main menu: Play, Easy, the test level, the first head and body (free in the
        // trial), Play!; the level loads and waits for A.
        void LoadLevel()
        {
            Assert.True(game.AtMainMenu());
            Pick("Play");
            Pick("Easy");
            Assert.True(game.StepUntil(() => game.Get<bool>("inScenePreview") && !game.Get<bool>("_transitioning")));
            Pick("Ride Test");
            Assert.True(game.StepUntil(() => game.Get<bool>("inCharacterPreview") && !game.Get<bool>("_transitioning")));
            foreach (string list in new[] { "Head", "Body" })
            {
                Choose(list);
                for (int i = 0; i < 10 && ((Menu_IconList)Renderer.CurrentSelection).SelectedItem != 0; i++)
                    Nudge("D_LEFT");
            }
            Pick("Play!");
            Assert.True(game.StepUntil(() => game.Get<object>("oneShotAButton") != null));
        }

        // A starts the loaded level and OK skips its intro.
        void StartLevel()
        {
            game.Press("A");
            Assert.True(S<bool>("_InIntro"));
            game.Press("A");
            Assert.True(game.StepUntil(() => !S<bool>("_InIntro")));
        }

        // PAUSE, Exit To Menu, OK on the question: back on the main menu.
        void ExitToMenu()
        {
            game.Press("START");
            Assert.Equal("PAUSED", MenuTitle);
            Pick("Exit To Menu");
            Assert.True(MessageUp);
            game.Press("A");
            Assert.True(game.AtMainMenu());
        }

        bool NearSpawn()
        {
            return Vector2.Distance(Rider.Position, Spawn) < 0.5f;
        }

        [Fact]
        public void PlayALevelRideJumpCrashAndReset()
        {
            LoadLevel();
            // Loaded and placed, waiting for A.
            Assert.True(NearSpawn(), "not at the spawn: " + Rider.Position);
            Assert.False(((GameComponent)Scene).Enabled);

            // The intro flies the camera along its spline until OK skips it.
            game.Press("A");
            Assert.True(S<bool>("_InIntro"));
            IntroCam intro = S<IntroCam>("_IntroCam");
            Vector2 from = intro.CameraPosition;
            game.Frames(4);
            Assert.NotEqual(from, intro.CameraPosition);
            game.Press("A");
            Assert.True(game.StepUntil(() => !S<bool>("_InIntro")));
            Assert.Same(S<SnowboarderCam>("_ChaseCam"), S<object>("_Camera"));

            // The rider rides down the slope, off the lip, lands the drop and scores its air time;
            // the shown score counts up to it.
            Vector2 start = Rider.Position;
            Assert.True(game.StepUntil(() => Rider.Position.X > 10.0f, 600), "stopped at " + Rider.Position);
            Assert.True(Rider.Position.Y < start.Y - 2.0f);
            Assert.True(game.StepUntil(() => S<int>("_CurrentScore") > 0, 600), "no score at " + Rider.Position);
            Assert.True(S<bool>("_RagdollAlive"));
            Assert.True(S<int>("_CurrentScore") >= 50);
            Assert.True(game.StepUntil(() => S<int>("_DisplayScore") == S<int>("_CurrentScore")));

            // Dropped head first onto the slope: WIPEOUT!; RESET (Y) brings it back at the spawn.
            Rider.reset(S<World>("_World"), new Vector2(30.0f, -12.0f), MathHelper.Pi);
            Assert.True(game.StepUntil(() => !S<bool>("_RagdollAlive"), 300));
            Assert.Contains(S<ScreenText[]>("_ScreenTexts"), t => t.Life > 0 && GameFixture.Get<string>(t, "_ShowText") == "WIPEOUT!");
            game.Press("Y");
            Assert.True(game.StepUntil(() => S<bool>("_RagdollAlive")));
            Assert.True(NearSpawn(), "not back at the spawn: " + Rider.Position);
            Assert.Equal(0, S<int>("_CurrentScore"));
            Assert.False(S<bool>("_InIntro"));

            game.Frames(10);
            ExitToMenu();
        }

        [Fact]
        public void PauseHoldsTheRideAndItsMenuResumesRestartsReplaysAndExits()
        {
            LoadLevel();
            StartLevel();
            game.Frames(20);

            // PAUSE holds the rider under PauseMenu.menu; PAUSE again lets it go on.
            game.Press("START");
            Assert.True(S<bool>("_Paused"));
            Assert.Equal("PAUSED", MenuTitle);
            Vector2 held = Rider.Position;
            game.Frames(10);
            Assert.Equal(held, Rider.Position);
            game.Press("START");
            Assert.False(S<bool>("_Paused"));
            Assert.Null(Renderer.MyMenu);
            game.Frames(10);
            Assert.NotEqual(held, Rider.Position);

            // The options act at once: a step of sound volume, upright assist off and on.
            game.Press("START");
            Pick("Options");
            Choose("Sound Volume");
            float volume = GameSettings.SfxVol;
            Nudge("D_RIGHT");
            Assert.Equal(volume + 0.05f, GameSettings.SfxVol, 3);
            game.Press("A");
            Nudge("D_LEFT");
            Assert.Equal(volume, GameSettings.SfxVol, 3);
            game.Press("A");
            Choose("Upright Assist");
            bool assist = PhysicsConstants.UprightAssist;
            game.Press("A");
            Assert.NotEqual(assist, PhysicsConstants.UprightAssist);
            game.Press("A");
            Assert.Equal(assist, PhysicsConstants.UprightAssist);
            game.Press("B");
            Pick("Resume");
            Assert.False(S<bool>("_Paused"));
            Assert.True(S<bool>("_OnTop"));

            // Restart puts the rider back at the spawn with the run's clock at 0.
            game.Frames(20);
            float time = S<float>("_GameTime");
            game.Press("START");
            Pick("Restart");
            Assert.True(game.StepUntil(() => S<float>("_GameTime") < time && NearSpawn()));

            // View Replay plays the run back; the replay's Done restarts the run.
            game.Frames(20);
            game.Press("START");
            Pick("View Replay");
            Assert.False(S<bool>("_GameRecording"));
            game.Press("START");
            Assert.Equal("REPLAY", MenuTitle);
            Pick("Done");
            Assert.True(game.StepUntil(() => S<bool>("_GameRecording") && NearSpawn()));
            Assert.False(S<bool>("_Paused"));
            held = Rider.Position;
            game.Frames(10);
            Assert.NotEqual(held, Rider.Position);

            // Exit asks first; CANCEL stays in the level, running.
            game.Press("START");
            Pick("Exit To Menu");
            Assert.True(MessageUp);
            game.Press("B");
            Assert.False(MessageUp);
            Assert.False(S<bool>("_Paused"));
            Assert.True(S<bool>("_OnTop"));
            Assert.True(((GameComponent)Scene).Enabled);
            ExitToMenu();
        }

        [Fact]
        public void TheEndTriggerEndsTheRunAndAHighScoreIsSavedAfterSignIn()
        {
            DateTime start = DateTime.UtcNow;
            LoadLevel();
            StartLevel();

            // The end trigger ends the run; 1.5 s later the game-over menu opens with a high score
            // pending (the level has no table yet) and the rider is held.
            Assert.True(game.StepUntil(() => S<bool>("_GameOver"), 900), "no end at " + Rider.Position);
            Assert.True(game.StepUntil(() => MenuTitle == "FINISHED"));
            Assert.True(S<bool>("_HighScore"));
            Vector2 held = Rider.Position;
            game.Frames(5);
            Assert.Equal(held, Rider.Position);

            // Nobody is signed in: OK asks first. Exit Anyway (B) drops the score; Retry then restarts.
            Pick("Retry");
            Assert.True(MessageUp);
            game.Press("B");
            Assert.False(S<bool>("_HighScore"));
            game.Press("A");
            Assert.True(game.StepUntil(() => !S<bool>("_GameOver") && NearSpawn()));
            Assert.False(HighScores.Instance.LocalScores.Tables.ContainsKey(Level));

            // Again to the end. Sign In (X) signs in the local profile; the score goes into the
            // level's table under its gamertag and into high_scores.bin.
            Assert.True(game.StepUntil(() => MenuTitle == "FINISHED", 1200), "no end at " + Rider.Position);
            int score = S<int>("_CurrentScore");
            Pick("View Replay");
            Assert.True(MessageUp);
            game.Press("X");
            Assert.Contains(HighScores.Instance.LocalScores.Tables[Level], e => e.Name == Environment.UserName && e.Score == score);
            Assert.True(game.StepUntil(() => Directory.GetFiles(game.DataFolder, "high_scores.bin", SearchOption.AllDirectories)
                .Any(f => File.GetLastWriteTimeUtc(f) >= start)));

            // View Replay plays the run back; Done there comes back to the game-over menu.
            Assert.Equal("FINISHED", MenuTitle);
            game.Press("A");
            Assert.False(S<bool>("_GameRecording"));
            game.Press("START");
            Pick("Done");
            Assert.Equal("FINISHED", MenuTitle);

            // Next Level loads the next level of the list.
            Pick("Next Level");
            Assert.True(game.StepUntil(() => game.Get<object>("oneShotAButton") != null));
            Assert.Equal("01_First_Run.xml", game.Get<string>("sceneFile"));
            game.Press("A");
            ExitToMenu();

            // The level list marks the level that has a score.
            Pick("Play");
            Pick("Easy");
            Assert.True(game.StepUntil(() => game.Get<bool>("inScenePreview") && !game.Get<bool>("_transitioning")));
            Assert.EndsWith("\u00B6", GameFixture.Get<Menu>(Renderer, "mSelectedMenu").getChildAt(0).Name);
            game.Press("B");
            Assert.True(game.AtMainMenu());
        }

        // Next Level goes nowhere after the last level of the list, nor onto a level the trial
        // locks (Easy: First Run, Little Jump, then keep it smooth, locked).
        [Theory]
        [InlineData("11_keep_it_smooth.xml")]
        [InlineData("05_Little_Jump.xml")]
        public void NextLevelStopsAtTheLastLevelAndAtATrialLockedOne(string level)
        {
            string played = game.Get<string>("sceneFile");
            int difficulty = game.Get<int>("difficulty");
            Set("sceneFile", level);
            Set("difficulty", 31);
            Assert.False(game.Game.goNextLevel());
            Assert.Equal(level, game.Get<string>("sceneFile"));
            Set("sceneFile", played);
            Set("difficulty", difficulty);
            Assert.True(game.AtMainMenu());
        }

        static void SetField(object owner, string field, object value)
        {
            for (Type t = owner.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic);
                if (f != null)
                {
                    f.SetValue(owner, value);
                    return;
                }
            }
        }

        void Set(string field, object value) { SetField(game.Game, field, value); }
    }
}
